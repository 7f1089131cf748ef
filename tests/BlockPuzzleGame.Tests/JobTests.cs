/*
 * Drives a fresh form for each test through its key, click and mouse handlers, then reads its
 * private fields, so that each job is checked from input to result. Space enters edit mode. Left
 * drags draw blocks. Space again settles the board and searches for a move. Tests then compare
 * rows, written as "col+length" strings, along with the score, the info label and the files in
 * "saves". Each driver runs in its own temporary current directory, so the relative "saves" path
 * always points into that test's folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BlockPuzzleGame.Tests
{
    /// <summary>One short test for each job in JOBS.md, through the handlers the form wires up.</summary>
    public class JobTests
    {
        /// <summary>
        /// Row 10 cols 0-3 and 5-8, row 9 col 2 (block 3): sliding block 3 right by 2 fills row 10.
        /// </summary>
        internal static void DrawOneMoveBoard(FormDriver d)
        {
            // Space enters edit mode first, because drags outside it make no block. Row 10 spans
            // cols 0-8, so the two draws below leave a single gap at col 4.
            d.Key(Keys.Space);
            d.Draw(10, 0, 3);
            d.Draw(10, 5, 8);
            // Blocks get ids in drawing order starting at 1, so this row-9 cell is block 3, and
            // its planned move is read from Moves[3].
            d.Draw(9, 2, 2);
        }

        [Fact]
        public void Start_MakesSavesAndLoadsTheNewestSaveIntoTheDrawnBoard()
        {
            using (var first = new FormDriver())
            {
                // Constructing the form alone creates the "saves" folder under the test's current
                // directory.
                Assert.True(Directory.Exists("saves"));
                // This save is back-dated a day, so the save written below is newer by write time
                // and is the one loaded at startup.
                File.WriteAllText(Path.Combine("saves", "old.sav"), "5\n0\n2\n1\n1,10,0,9,-16777216,0,0\n");
                File.SetLastWriteTime(Path.Combine("saves", "old.sav"), DateTime.Now.AddDays(-1));
                first.Key(Keys.Space);
                first.Draw(10, 6, 8);
                first.Key(Keys.Space);
                first.Click("BtnSave_Click");
                // The form makes the new save's name itself, so the test finds it as the only file
                // that is not old.sav.
                string name = Directory.GetFiles("saves", "*.sav").Select(Path.GetFileName).Single(n => n != "old.sav");

                // The second driver reuses the first one's folder, so its form starts against the
                // same saves and loads the newest.
                using (var second = new FormDriver(first.Folder))
                {
                    Assert.Equal("已自动加载残局: " + name, second.Info.Text);
                    Assert.Equal("6+3", FormDriver.Row(second.State, 10));
                    // Colors are compared as ARGB values, so this checks that the drawn block's
                    // color survived the save and load.
                    Assert.Equal(first.State.Blocks[0].BlockColor.ToArgb(), second.State.Blocks[0].BlockColor.ToArgb());

                    second.Form.Show();
                    var panel = second.Get<Panel>("currentGridPanel");
                    using (var bitmap = new Bitmap(panel.Width, panel.Height))
                    {
                        panel.DrawToBitmap(bitmap, new Rectangle(0, 0, panel.Width, panel.Height));
                        // Cells are 40 pixels square, as the driver's mouse helper also assumes.
                        // Pixel (290, 410) lies 10 pixels inside row 10, col 7, which the 6+3
                        // block covers.
                        Assert.Equal(first.State.Blocks[0].BlockColor.ToArgb(), bitmap.GetPixel(7 * 40 + 10, 10 * 40 + 10).ToArgb());
                        // Row 11 is the input row below the board. Blue sitting well under red
                        // holds for a yellowish tint.
                        Color inputRow = bitmap.GetPixel(20, 11 * 40 + 20);
                        Assert.True(inputRow.B < inputRow.R - 30, "row 11 is tinted yellow");
                    }
                }
            }
        }

        [Fact]
        public void Edit_DragMakesBlock_LMakesItSpecial_RightClickDeletes()
        {
            using (var d = new FormDriver())
            {
                // Space toggles edit mode once, though the focused 修改 button sees its release.
                d.Press(Keys.Space);
                Assert.True(d.IsEditMode);

                // The drag runs from col 5 back to col 2 and still makes one block at col 2 with
                // length 4.
                d.Draw(10, 5, 2);
                // L marks only the next drawn block as special, with end point 0. The row-10 block
                // drawn before it stays plain.
                d.Key(Keys.L);
                d.Draw(9, 0, 1);
                Assert.Equal("2+4", FormDriver.Row(d.State, 10));
                var special = d.State.Blocks.Single(b => b.Row == 9);
                Assert.True(special.IsSpecial);
                Assert.Equal(0, special.SpecialEndPoint);
                Assert.False(d.State.Blocks.Single(b => b.Row == 10).IsSpecial);

                // A right click on any cell of a block, here col 4 inside 2+4, deletes the whole
                // block and zeroes its cells in Grid.
                d.RightClick(10, 4);
                Assert.Equal("", FormDriver.Row(d.State, 10));
                Assert.Equal(0, d.State.Grid[10, 4]);
            }
        }

        [Fact]
        public void FinishEdit_ShowsTheBestMoveAndItsPlan()
        {
            using (var d = new FormDriver())
            {
                DrawOneMoveBoard(d);
                // Every block already sits where it would settle, so finishing the edit leaves the
                // board as drawn and only runs the move search.
                d.Key(Keys.Space);

                Assert.False(d.IsEditMode);
                // Block 3 moves 2 columns right, and every other entry in Moves is zero, which is
                // what "1 block" in the info text counts.
                Assert.Equal(2, d.Moves[3]);
                Assert.Equal(1, d.Moves.Count(m => m.Value != 0));
                // In the preview, block 3 fills col 4, row 10 clears for 90, and row 10 ends up
                // empty.
                Assert.Equal("", FormDriver.Row(d.Preview, 10));
                Assert.Equal(90, d.Preview.Score);
                // The current state stays as drawn until Next applies the preview.
                Assert.Equal("0+4 5+4", FormDriver.Row(d.State, 10));
                Assert.Contains("需要移动 1 个方块", d.Info.Text);
                // The plan names the block by its row, 9, not by its id.
                Assert.Contains("[9行 右移2格]", d.Info.Text);
            }
        }

        [Fact]
        public void Next_AppliesThePreviewAndRaisesTheInputRow()
        {
            using (var d = new FormDriver())
            {
                DrawOneMoveBoard(d);
                // This block waits in input row 11 below the board, and Next should raise it into
                // row 10.
                d.Draw(11, 0, 1);
                d.Key(Keys.Space);
                // Enter goes to the form's key handler, not to the focused 修改 button.
                d.Press(Keys.Return);

                Assert.Null(d.Preview);
                Assert.True(d.IsEditMode);
                // The preview's clear of row 10 is applied, then the input-row block rises to row
                // 10 as the only block left. The score keeps the 90 from the clear.
                Assert.Equal("0+2", FormDriver.Row(d.State, 10));
                Assert.Single(d.State.Blocks);
                Assert.Equal(90, d.State.Score);
                Assert.Contains("最下方一行", d.Info.Text);
            }
        }

        [Fact]
        public void Custom_KeepsTheBoardAndOpensEditing()
        {
            using (var d = new FormDriver())
            {
                DrawOneMoveBoard(d);
                d.Key(Keys.Space);
                // Custom drops the preview and the planned moves and reopens editing on the same
                // board. It leaves exactly one state in history.
                d.Click("BtnCustom_Click");

                Assert.Null(d.Preview);
                Assert.Empty(d.Moves);
                Assert.True(d.IsEditMode);
                Assert.Single(d.Get<List<GameState>>("history"));
                // Deleting block 3 and drawing a single cell at row 9, col 4 lets that cell settle
                // into the row-10 gap when the edit ends. The row then clears for 90 and no blocks
                // remain.
                d.RightClick(9, 2);
                d.Draw(9, 4, 4);
                d.Key(Keys.Space);
                Assert.Empty(d.State.Blocks);
                Assert.Equal(90, d.State.Score);
            }
        }

        [Fact]
        public void Undo_BringsBackTheBoardBeforeNextAndSearchesAgain()
        {
            using (var d = new FormDriver())
            {
                DrawOneMoveBoard(d);
                d.Key(Keys.Space);
                // Next applies the preview, which clears every block.
                d.Click("BtnNext_Click");
                Assert.Empty(d.State.Blocks);

                // Undo restores the drawn board and searches again, giving the same Moves and
                // Preview as finishing the edit did. It also empties history again.
                d.Click("BtnUndo_Click");
                Assert.Equal("0+4 5+4", FormDriver.Row(d.State, 10));
                Assert.Equal("2+1", FormDriver.Row(d.State, 9));
                Assert.Equal(2, d.Moves[3]);
                Assert.Equal(90, d.Preview.Score);
                Assert.Empty(d.Get<List<GameState>>("history"));
            }
        }

        [Fact]
        public void Insert_RaisesEveryBlockSettlesAndClears()
        {
            using (var d = new FormDriver())
            {
                d.Key(Keys.Space);
                // Row 11 gets 0+7 and 7+2, a full input row, while row 10 gets 0+4.
                d.Draw(11, 0, 6);
                d.Draw(11, 7, 8);
                d.Draw(10, 0, 3);
                d.Key(Keys.Space);
                // Insert raises every block a row, so the full row reaches row 10 and clears for
                // 90. The 0+4 block then settles back into row 10, and the form ends in edit mode.
                d.Click("BtnInsert_Click");

                Assert.True(d.IsEditMode);
                Assert.Equal(90, d.State.Score);
                Assert.Equal("0+4", FormDriver.Row(d.State, 10));
                Assert.Single(d.State.Blocks);
            }
        }

        [Fact]
        public void Clear_EmptiesTheBoardScoreHistoryAndIds()
        {
            using (var d = new FormDriver())
            {
                DrawOneMoveBoard(d);
                d.Key(Keys.Space);
                d.Click("BtnInsert_Click");
                d.Click("BtnClear_Click");

                Assert.Empty(d.State.Blocks);
                Assert.Equal(0, d.State.Score);
                Assert.Empty(d.Get<List<GameState>>("history"));
                Assert.Equal("得分: 0", d.Get<Label>("lblScore").Text);
                // Insert left the form in edit mode, so this draw works at once. Its id shows that
                // Clear restarted the numbering at 1.
                d.Draw(10, 0, 0);
                Assert.Equal(1, d.State.Blocks.Single().Id);
            }
        }

        [Fact]
        public void Save_WritesScoreComboNextIdAndBlocks()
        {
            using (var d = new FormDriver())
            {
                d.Key(Keys.Space);
                // R marks the next block as special with end point 1. This shows as the final 1,1
                // in its line of the file.
                d.Key(Keys.R);
                d.Draw(10, 1, 3);
                d.Key(Keys.Space);
                d.Click("BtnSave_Click");

                string name = Path.GetFileName(Directory.GetFiles("saves").Single());
                // The form makes a name of four digits, an underscore, four more digits and
                // ".sav".
                Assert.Matches(@"^\d{4}_\d{4}\.sav$", name);
                var block = d.State.Blocks.Single();
                Assert.Equal("游戏已保存到: " + name, d.Info.Text);
                // The file holds score, combo, next id 2 and block count 1. Then comes one line
                // per block: id, row, col, length, ARGB color, then the two fields the R key set.
                Assert.Equal(new[] { "0", "0", "2", "1", "1,10,1,3," + block.BlockColor.ToArgb() + ",1,1" },
                    File.ReadAllLines(Path.Combine("saves", name)));
            }
        }

        [Fact]
        public void Load_ListsSavesNewestFirstAndLoadsTheChosenOne()
        {
            using (var d = new FormDriver())
            {
                // An older save with score 180, combo 2, next id 8 and a single 2+5 block in row
                // 10.
                File.WriteAllText(Path.Combine("saves", "old.sav"), "180\n2\n8\n1\n7,10,2,5,-16777216,1,0\n");
                File.SetLastWriteTime(Path.Combine("saves", "old.sav"), DateTime.Now.AddDays(-1));
                DrawOneMoveBoard(d);
                d.Key(Keys.Space);
                d.Click("BtnSave_Click");
                string name = Directory.GetFiles("saves").Select(Path.GetFileName).Single(n => n != "old.sav");

                string firstItem = null;
                // The answer records the first list entry, selects the second and confirms. The
                // list runs newest first, so index 1 is old.sav.
                var dialogs = FormDriver.AnswerDialogs(() => d.Click("BtnLoad_Click"), dialog =>
                {
                    var list = dialog.Controls.OfType<ListBox>().Single();
                    firstItem = (string)list.Items[0];
                    list.SelectedIndex = 1;
                    dialog.DialogResult = DialogResult.OK;
                });

                // Only the picker opens. It has no message-box text, so its line is just the
                // caption and ": ".
                Assert.Equal("选择存档: ", dialogs.Single());
                Assert.StartsWith(name + " - ", firstItem);
                Assert.Equal("已加载存档: old.sav", d.Info.Text);
                Assert.Equal("2+5", FormDriver.Row(d.State, 10));
                Assert.Equal(180, d.State.Score);
                Assert.Null(d.Preview);
                // The loaded save also sets the id counter, from its third line.
                Assert.Equal(8, d.Get<int>("nextBlockId"));
            }
        }
    }
}
