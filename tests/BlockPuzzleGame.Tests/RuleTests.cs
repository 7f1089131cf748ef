/*
 * Checks the rules behind the jobs through the same driver, each test on an empty board in its own
 * folder. It covers which drags make blocks, how blocks settle, how clears score and trim special
 * blocks, and what a deadlock does. It also covers how saves are pruned, when the timer saves, and
 * what Load does when there are no saves. Results are read from the state, the labels and the
 * captions of any dialogs opened.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BlockPuzzleGame.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Edit_MakesNothingAcrossTwoRowsOrOverSevenCells_AndROrAReverseDragWorks()
        {
            using (var d = new FormDriver())
            {
                // Outside edit mode a drag makes no block.
                d.Draw(10, 0, 2);
                Assert.Empty(d.State.Blocks);

                d.Key(Keys.Space);
                // A drag ending in another row makes nothing, and so does an 8-cell draw from col
                // 0 to col 7.
                d.Drag(10, 0, 9, 0);
                d.Draw(10, 0, 7);
                Assert.Empty(d.State.Blocks);

                // With R armed, a reverse draw from col 8 to col 2 still makes a block at col 2.
                // It spans the 7 cells, the most allowed, with end point 1.
                d.Key(Keys.R);
                d.Draw(10, 8, 2);
                var block = d.State.Blocks.Single();
                Assert.Equal(2, block.Col);
                Assert.Equal(7, block.Length);
                Assert.Equal(1, block.SpecialEndPoint);
            }
        }

        [Fact]
        public void Settling_StopsAtRow10OrOnABlock_AndLeavesTheInputRow()
        {
            using (var d = new FormDriver())
            {
                d.Key(Keys.Space);
                // The row-3 block falls to row 10. The row-2 block overlaps it at col 1, so it
                // comes to rest on top in row 9. The input-row block stays in row 11.
                d.Draw(3, 0, 1);
                d.Draw(2, 1, 3);
                d.Draw(11, 5, 6);
                d.Key(Keys.Space);

                Assert.Equal("0+2", FormDriver.Row(d.State, 10));
                Assert.Equal("1+3", FormDriver.Row(d.State, 9));
                Assert.Equal("5+2", FormDriver.Row(d.State, 11));
            }
        }

        [Fact]
        public void Clearing_ScoresEachLineOfAPassHigher_AndSpecialBlocksLoseOneCell()
        {
            using (var d = new FormDriver())
            {
                d.Key(Keys.Space);
                // Two full rows clear in one pass, the first scoring 90 and the second 140.
                d.Draw(10, 0, 6);
                d.Draw(10, 7, 8);
                d.Draw(9, 0, 4);
                d.Draw(9, 5, 8);
                d.Key(Keys.Space);
                Assert.Equal(90 + 140, d.State.Score);
                Assert.Equal("得分: 230", d.Get<Label>("lblScore").Text);
                Assert.Empty(d.State.Blocks);

                d.Key(Keys.Space);
                // Row 10 fills with 3+6 and the L block 0+3, and clears for 90 to make 320. The
                // special block loses one cell instead of vanishing, leaving 0+2.
                d.Draw(10, 3, 8);
                d.Key(Keys.L);
                d.Draw(10, 0, 2);
                d.Key(Keys.Space);
                Assert.Equal(320, d.State.Score);
                Assert.Equal("0+2", FormDriver.Row(d.State, 10));

                d.Key(Keys.Space);
                // Row 10 fills again with 0+2, 2+4 and the R block 6+3, and a single line again
                // adds 90. The L block shrinks from 0+2 to 0+1, losing its right cell, and the R
                // block from 6+3 to 7+2, losing its left cell.
                d.Draw(10, 2, 5);
                d.Key(Keys.R);
                d.Draw(10, 6, 8);
                d.Key(Keys.Space);
                Assert.Equal(410, d.State.Score);
                Assert.Equal("0+1 7+2", FormDriver.Row(d.State, 10));
            }
        }

        /// <summary>Towers of single cells in columns 0, 2, 4 and 6, capped in row 0.</summary>
        private static void DrawDeadlockBoard(FormDriver d)
        {
            // Single cells fill columns 0, 2, 4 and 6 from row 10 up to row 1. A two-cell block in
            // row 0 then caps each tower, reaching into the odd column beside it.
            d.Key(Keys.Space);
            for (int row = 10; row >= 1; row--)
            {
                for (int col = 0; col <= 6; col += 2)
                {
                    d.Draw(row, col, col);
                }
            }
            for (int col = 0; col <= 6; col += 2)
            {
                d.Draw(0, col, col + 1);
            }
        }

        [Fact]
        public void Deadlock_IsWarnedInADialogAndInRed_AndNextThenEndsTheGame_AndEditingGoesOn()
        {
            using (var d = new FormDriver())
            {
                DrawDeadlockBoard(d);
                // A seven-cell block in the input row lies under the towers.
                d.Draw(11, 0, 6);
                // Finishing the edit on this board opens the deadlock dialog, turns the info text
                // red and leaves Moves empty.
                var dialogs = FormDriver.AnswerDialogs(() => d.Key(Keys.Space));

                Assert.StartsWith("死局警告: 检测到死局", dialogs.Single());
                Assert.StartsWith("⚠️ 警告：面临死局", d.Info.Text);
                Assert.Equal(Color.Red.ToArgb(), d.Info.ForeColor.ToArgb());
                Assert.Empty(d.Moves);

                // Next on this board brings up the game-over message exactly four times.
                dialogs = FormDriver.AnswerDialogs(() => d.Key(Keys.Return));
                Assert.Equal(4, dialogs.Count(t => t == "游戏结束: 游戏结束！方块溢出棋盘！"));

                // The blocks above the top stay; finishing the edit still searches a move.
                FormDriver.AnswerDialogs(() => d.Key(Keys.Space));
                Assert.NotNull(d.Preview);
            }
        }

        [Fact]
        public void Save_KeepsTheTenNewest_AndTheTimerSavesSilentlyOnlyWithBlocks()
        {
            using (var d = new FormDriver())
            {
                for (int i = 0; i < 12; i++)
                {
                    string old = Path.Combine("saves", "old" + i + ".sav");
                    // These twelve saves have no blocks, and each is an hour older than the one
                    // before, so old10 and old11 are the oldest.
                    File.WriteAllText(old, "0\n0\n1\n0\n");
                    File.SetLastWriteTime(old, DateTime.Now.AddHours(-1 - i));
                }
                // A tick on a board with no blocks writes nothing.
                d.Call("AutoSaveTimer_Tick", d.Form, EventArgs.Empty);
                Assert.Equal(12, Directory.GetFiles("saves").Length);

                d.Key(Keys.Space);
                d.Draw(10, 0, 0);
                // With one block, the tick writes a save and trims the folder to the ten newest,
                // dropping old10 and old11. The info label keeps the edit-mode hint, so the save
                // shows nothing.
                d.Call("AutoSaveTimer_Tick", d.Form, EventArgs.Empty);

                var kept = Directory.GetFiles("saves").Select(Path.GetFileName).ToList();
                Assert.Equal(10, kept.Count);
                Assert.Single(kept, n => !n.StartsWith("old"));
                Assert.DoesNotContain("old10.sav", kept);
                Assert.DoesNotContain("old11.sav", kept);
                Assert.Equal("左键拖动创建方块，右键删除方块", d.Info.Text);
            }
        }

        [Fact]
        public void Load_WithNoSavesSaysSoAndKeepsTheBoard()
        {
            using (var d = new FormDriver())
            {
                d.Key(Keys.Space);
                d.Draw(10, 0, 0);
                // With an empty saves folder, Load shows a notice and leaves the drawn block in
                // place.
                var dialogs = FormDriver.AnswerDialogs(() => d.Click("BtnLoad_Click"));

                Assert.Equal("提示: 没有找到存档文件", dialogs.Single());
                Assert.Single(d.State.Blocks);
            }
        }
    }
}
