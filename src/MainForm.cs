/*
 * Runs a Windows Forms helper for a falling-block line-clearing puzzle on a 9 by 12 board. The
 * user draws horizontal blocks with the mouse, and leaving edit mode settles them by gravity and
 * clears full rows. CalculateBestMove then tries every one-block horizontal slide, settles and
 * scores each copy, looks one step further on the ten best, and shows the winner in the right
 * panel with arrows on the left. Next adopts that preview, raises every block a row and reopens
 * editing for the bottom row, while history keeps clones for Undo. Each state's Grid array is
 * derived from its Blocks list and must be rebuilt after any position change, because gravity,
 * clearing and move checks read the grid, not the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Linq;

namespace BlockPuzzleGame
{
    /// <summary>
    /// All game state lives in this form's fields, and it is touched only by UI-thread event
    /// handlers and a Windows Forms timer, which also ticks on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Several methods use the literals 8, 10 and 11 in place of values derived from these two
        /// sizes, so changing the board size means changing those literals as well.
        /// </summary>
        private const int GRID_WIDTH = 9;
        /// <summary>
        /// Rows 0 to 10 are where blocks settle and rows clear; row 11 is the entry row that
        /// gravity never reaches and clearing never checks.
        /// </summary>
        private const int GRID_HEIGHT = 12;
        /// <summary>
        /// Pixel-to-cell conversion is plain integer division by this value, and the 362 by 482
        /// panels are 9 by 12 cells of 40 pixels plus a border.
        /// </summary>
        private const int CELL_SIZE = 40;
        private const int GRID_MARGIN = 50;
        /// <summary>
        /// A relative path, so saves land under the process's current working directory.
        /// </summary>
        private const string SAVE_DIRECTORY = "saves"; // 存档目录

        /// <summary>
        /// The board shown on the left and edited with the mouse; its Score and ComboCount are what
        /// the score label and save files show.
        /// </summary>
        private GameState currentState;
        /// <summary>
        /// Null whenever there is no suggestion; the right panel then paints only its border.
        /// </summary>
        private GameState previewState;
        /// <summary>
        /// Undo stack of snapshots pushed before Next, Custom and Insert; Clear and a successful
        /// load empty it.
        /// </summary>
        private List<GameState> history;
        /// <summary>
        /// Holds at most one entry, because each candidate move shifts a single block; the keys are
        /// ids in currentState, not in previewState.
        /// </summary>
        private Dictionary<int, int> blockMoves; // 存储方块移动信息：方块ID -> 移动距离（正数向右，负数向左）
        private System.Windows.Forms.Timer autoSaveTimer; // 自动保存定时器

        /// <summary>
        /// Mouse editing is ignored unless this is set; Space, the edit button, Next, Custom and
        /// Insert all change it.
        /// </summary>
        private bool isEditMode = false;
        /// <summary>
        /// Starts at 1 because 0 marks an empty grid cell; it is written to save files and read
        /// back so ids stay unique after a load.
        /// </summary>
        private int nextBlockId = 1;
        private Random random = new Random();

        private Panel currentGridPanel;
        private Panel previewGridPanel;
        private Button btnEdit;
        private Button btnNext;
        private Button btnCustom;
        private Button btnUndo;
        private Button btnInsert;
        private Button btnClear;
        private Label lblScore;
        private Label lblInfo;

        private Block selectedBlock = null;
        /// <summary>
        /// Set by a left press and cleared on release, so a release without a matching press in
        /// edit mode creates nothing.
        /// </summary>
        private bool isDrawing = false;
        /// <summary>
        /// Holds the cell column and row of the press, not pixel coordinates.
        /// </summary>
        private Point drawStart;
        private CheckBox chkSpecial;
        /// <summary>
        /// Index 0 means the left end and 1 the right end; the index is stored directly as
        /// Block.SpecialEndPoint.
        /// </summary>
        private ComboBox cmbEndPoint;

        public MainForm()
        {
            // Controls must exist before InitializeGame, since loading a save writes lblInfo and
            // UpdateUI invalidates both panels.
            InitializeComponent();
            InitializeGame();
            // Lets the form see key presses before the focused button does, so Space, Enter, L and
            // R work wherever focus is.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
            // Mono's buttons click when Space is released even if its press was handled above, so
            // the release is taken here too and Space toggles edit mode once.
            KeyUp += (sender, e) => e.Handled = e.KeyCode == Keys.Space;
        }

        /// <summary>
        /// Builds every control in code; only the two grid panels, the buttons and the labels kept
        /// in fields are reached again after this.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "方块消除游戏辅助器";
            Size = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;

            currentGridPanel = new Panel();
            currentGridPanel.Location = new Point(20, 100);
            currentGridPanel.Size = new Size(362, 482);
            currentGridPanel.BorderStyle = BorderStyle.FixedSingle;
            currentGridPanel.Paint += CurrentGridPanel_Paint;
            currentGridPanel.MouseDown += CurrentGridPanel_MouseDown;
            currentGridPanel.MouseMove += CurrentGridPanel_MouseMove;
            currentGridPanel.MouseUp += CurrentGridPanel_MouseUp;
            Controls.Add(currentGridPanel);

            previewGridPanel = new Panel();
            previewGridPanel.Location = new Point(500, 100);
            previewGridPanel.Size = new Size(362, 482);
            previewGridPanel.BorderStyle = BorderStyle.FixedSingle;
            previewGridPanel.Paint += PreviewGridPanel_Paint;
            Controls.Add(previewGridPanel);

            Label lblCurrent = new Label();
            lblCurrent.Text = "当前棋盘";
            lblCurrent.Location = new Point(20, 70);
            lblCurrent.Size = new Size(200, 25);
            lblCurrent.Font = new Font("微软雅黑", 12, FontStyle.Bold);
            Controls.Add(lblCurrent);

            Label lblPreview = new Label();
            lblPreview.Text = "最优解预览";
            lblPreview.Location = new Point(500, 70);
            lblPreview.Size = new Size(200, 25);
            lblPreview.Font = new Font("微软雅黑", 12, FontStyle.Bold);
            Controls.Add(lblPreview);

            btnEdit = new Button();
            btnEdit.Text = "修改";
            btnEdit.Location = new Point(20, 20);
            btnEdit.Size = new Size(80, 30);
            btnEdit.Click += BtnEdit_Click;
            Controls.Add(btnEdit);

            btnNext = new Button();
            btnNext.Text = "下一步";
            btnNext.Location = new Point(110, 20);
            btnNext.Size = new Size(80, 30);
            btnNext.Click += BtnNext_Click;
            Controls.Add(btnNext);

            btnCustom = new Button();
            btnCustom.Text = "自定义";
            btnCustom.Location = new Point(200, 20);
            btnCustom.Size = new Size(80, 30);
            btnCustom.Click += BtnCustom_Click;
            Controls.Add(btnCustom);

            btnUndo = new Button();
            btnUndo.Text = "撤回";
            btnUndo.Location = new Point(290, 20);
            btnUndo.Size = new Size(80, 30);
            btnUndo.Click += BtnUndo_Click;
            Controls.Add(btnUndo);

            btnInsert = new Button();
            btnInsert.Text = "插入";
            btnInsert.Location = new Point(380, 20);
            btnInsert.Size = new Size(80, 30);
            btnInsert.Click += BtnInsert_Click;
            Controls.Add(btnInsert);

            btnClear = new Button();
            btnClear.Text = "清空";
            btnClear.Location = new Point(470, 20);
            btnClear.Size = new Size(80, 30);
            btnClear.Click += BtnClear_Click;
            Controls.Add(btnClear);

            Button btnSave = new Button();
            btnSave.Text = "保存";
            btnSave.Location = new Point(560, 20);
            btnSave.Size = new Size(80, 30);
            btnSave.Click += BtnSave_Click;
            Controls.Add(btnSave);

            Button btnLoad = new Button();
            btnLoad.Text = "加载";
            btnLoad.Location = new Point(650, 20);
            btnLoad.Size = new Size(80, 30);
            btnLoad.Click += BtnLoad_Click;
            Controls.Add(btnLoad);

            lblScore = new Label();
            lblScore.Text = "得分: 0";
            lblScore.Location = new Point(750, 20);
            lblScore.Size = new Size(200, 25);
            lblScore.Font = new Font("微软雅黑", 12, FontStyle.Bold);
            Controls.Add(lblScore);

            lblInfo = new Label();
            lblInfo.Text = "点击'修改'开始编辑棋盘";
            lblInfo.Location = new Point(20, 600);
            lblInfo.Size = new Size(960, 60);
            lblInfo.Font = new Font("微软雅黑", 10);
            lblInfo.AutoSize = false;
            Controls.Add(lblInfo);

            chkSpecial = new CheckBox();
            chkSpecial.Text = "特殊方块";
            chkSpecial.Location = new Point(800, 50);
            chkSpecial.Size = new Size(100, 25);
            Controls.Add(chkSpecial);

            cmbEndPoint = new ComboBox();
            cmbEndPoint.Location = new Point(800, 80);
            cmbEndPoint.Size = new Size(100, 25);
            cmbEndPoint.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEndPoint.Items.AddRange(new string[] { "左端点", "右端点" });
            cmbEndPoint.SelectedIndex = 0;
            Controls.Add(cmbEndPoint);
        }

        private void InitializeGame()
        {
            // The collections are created before LoadLatestSave because LoadGameState clears
            // history and replaces blockMoves.
            currentState = new GameState();
            history = new List<GameState>();
            blockMoves = new Dictionary<int, int>();

            // 创建存档目录
            if (!Directory.Exists(SAVE_DIRECTORY))
            {
                Directory.CreateDirectory(SAVE_DIRECTORY);
            }

            // 尝试加载最新的存档
            LoadLatestSave();

            // 初始化自动保存定时器（每30秒保存一次）
            autoSaveTimer = new System.Windows.Forms.Timer();
            // Windows Forms timers raise Tick on the UI thread, so the autosave never runs at the
            // same time as a click handler.
            autoSaveTimer.Interval = 30000; // 30秒
            autoSaveTimer.Tick += AutoSaveTimer_Tick;
            autoSaveTimer.Start();

            UpdateUI();
        }

        /// <summary>
        /// Autosave skips an empty board, so a freshly cleared game writes no file; a save in the
        /// same minute as an earlier one replaces that file.
        /// </summary>
        private void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // 静默保存当前状态，不弹出消息框
            if (currentState.Blocks.Count > 0)
            {
                SaveGameState(true); // true表示自动保存
            }
        }

        private void CurrentGridPanel_Paint(object sender, PaintEventArgs e)
        {
            // Only the left panel gets move markers, because blockMoves describes blocks at their
            // current positions.
            DrawGrid(e.Graphics, currentState, false, true);
        }

        private void PreviewGridPanel_Paint(object sender, PaintEventArgs e)
        {
            // Without a suggestion the preview panel stays blank.
            if (previewState != null)
            {
                DrawGrid(e.Graphics, previewState, true, false);
            }
        }

        /// <summary>
        /// Paints one board at the panel's top-left with no margin; later drawing covers earlier,
        /// in this order: grid lines, entry-row tint, cell fills, block border, special-end dot,
        /// then move arrow.
        /// </summary>
        private void DrawGrid(Graphics g, GameState state, bool isPreview, bool showMoveMarkers)
        {
            // 绘制网格
            for (int i = 0; i <= GRID_HEIGHT; i++)
            {
                g.DrawLine(Pens.Gray, 0, i * CELL_SIZE, GRID_WIDTH * CELL_SIZE, i * CELL_SIZE);
            }
            for (int j = 0; j <= GRID_WIDTH; j++)
            {
                g.DrawLine(Pens.Gray, j * CELL_SIZE, 0, j * CELL_SIZE, GRID_HEIGHT * CELL_SIZE);
            }

            // 绘制底部填充区域（第11行，索引从0开始）
            SolidBrush bottomBrush = new SolidBrush(Color.FromArgb(50, 255, 255, 0));
            // Row 11 is tinted as the entry row where new blocks are drawn after Next or Insert.
            g.FillRectangle(bottomBrush, 0, 11 * CELL_SIZE, GRID_WIDTH * CELL_SIZE, CELL_SIZE);

            // 绘制方块
            foreach (var block in state.Blocks)
            {
                // needsMove picks the green border over the normal one and enables the arrow; only
                // blocks in blockMoves with a non-zero shift get it.
                bool needsMove = false;
                int moveDistance = 0;
                
                // 在当前棋盘显示所有需要移动的方块，用绿色边框标记
                if (showMoveMarkers && blockMoves != null && blockMoves.ContainsKey(block.Id))
                {
                    moveDistance = blockMoves[block.Id];
                    // 只要移动值不为0，就需要显示绿色边框标记
                    needsMove = moveDistance != 0;
                }
                
                // 绘制方块填充颜色
                for (int i = 0; i < block.Length; i++)
                {
                    // Each cell is clipped on its own, so a block partly off the board still shows
                    // its visible cells.
                    int col = block.Col + i;
                    if (col >= 0 && col < GRID_WIDTH && block.Row >= 0 && block.Row < GRID_HEIGHT)
                    {
                        // Cells are inset 3 pixels on every side, leaving gaps between
                        // neighbouring blocks.
                        Rectangle rect = new Rectangle(col * CELL_SIZE + 3, block.Row * CELL_SIZE + 3, CELL_SIZE - 6, CELL_SIZE - 6);
                        SolidBrush brush = new SolidBrush(block.BlockColor);
                        g.FillRectangle(brush, rect);
                    }
                }
                
                // 绘制方块边框
                if (block.Col >= 0 && block.Col + block.Length <= GRID_WIDTH && block.Row >= 0 && block.Row < GRID_HEIGHT)
                {
                    // The border is one rectangle over the whole block, drawn only when every cell
                    // is on the board; for example, Length 3 gives a width of 3 × 40 − 6 = 114
                    // pixels.
                    int blockX = block.Col * CELL_SIZE + 3;
                    int blockY = block.Row * CELL_SIZE + 3;
                    int blockWidth = block.Length * CELL_SIZE - 6;
                    int blockHeight = CELL_SIZE - 6;
                    Rectangle blockRect = new Rectangle(blockX, blockY, blockWidth, blockHeight);
                    
                    if (needsMove)
                    {
                        // 绿色边框标记需要移动的方块 - 使用更粗的绿色边框
                        Pen greenPen = new Pen(Color.FromArgb(255, 46, 204, 113), 5); // 更粗的绿色边框
                        g.DrawRectangle(greenPen, blockRect);
                        
                        // 添加内发光效果
                        Pen innerGlow = new Pen(Color.FromArgb(255, 39, 174, 96), 2);
                        Rectangle innerRect = new Rectangle(blockX + 3, blockY + 3, blockWidth - 6, blockHeight - 6);
                        g.DrawRectangle(innerGlow, innerRect);
                    }
                    else
                    {
                        // 普通方块边框
                        Pen normalBorder = new Pen(Color.FromArgb(200, 255, 255, 255), 2);
                        g.DrawRectangle(normalBorder, blockRect);
                        
                        // 添加外边框
                        Pen outerBorder = new Pen(Color.FromArgb(100, 0, 0, 0), 1);
                        Rectangle outerRect = new Rectangle(blockX - 1, blockY - 1, blockWidth + 2, blockHeight + 2);
                        g.DrawRectangle(outerBorder, outerRect);
                    }
                }

                // 绘制特殊方块端点标记
                if (block.IsSpecial)
                {
                    // The dot goes on the end that survives a row clear: the leftmost cell for
                    // index 0, the rightmost for 1; for example, Col 2, Length 3, index 1 gives
                    // column 4.
                    int specialEndCol = block.SpecialEndPoint == 0 ? block.Col : block.Col + block.Length - 1;
                    
                    if (specialEndCol >= 0 && specialEndCol < GRID_WIDTH && block.Row >= 0 && block.Row < GRID_HEIGHT)
                    {
                        int centerX = specialEndCol * CELL_SIZE + CELL_SIZE / 2;
                        int centerY = block.Row * CELL_SIZE + CELL_SIZE / 2;
                        
                        // 绘制特殊方块标记（红色圆圈）
                        g.FillEllipse(Brushes.White, centerX - 7, centerY - 7, 14, 14);
                        g.FillEllipse(Brushes.Red, centerX - 5, centerY - 5, 10, 10);
                    }
                }
                
                // 绘制移动方向标记（显示在方块中间）
                if (needsMove && showMoveMarkers && moveDistance != 0)
                {
                    // The arrow sits in cell Col + Length / 2 using integer division, so a block
                    // at column 2 of length 4 gets its arrow in column 4.
                    int centerCol = block.Col + block.Length / 2;
                    int centerX = centerCol * CELL_SIZE + CELL_SIZE / 2;
                    int centerY = block.Row * CELL_SIZE + CELL_SIZE / 2;
                    
                    // 绘制半透明黑色背景圆圈
                    SolidBrush bgBrush = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
                    g.FillEllipse(bgBrush, centerX - 18, centerY - 18, 36, 36);
                    
                    // 绘制白色箭头
                    Pen arrowPen = new Pen(Color.White, 3);
                    SolidBrush arrowBrush = new SolidBrush(Color.White);
                    
                    // The sign of the stored shift sets the arrow direction; its size is not drawn
                    // and appears only in the info text.
                    if (moveDistance > 0) // 向右移动
                    {
                        // 向右箭头 ->
                        g.DrawLine(arrowPen, centerX - 12, centerY, centerX + 12, centerY);
                        Point[] arrowHead = new Point[]
                        {
                            new Point(centerX + 12, centerY),
                            new Point(centerX + 6, centerY - 6),
                            new Point(centerX + 6, centerY + 6)
                        };
                        g.FillPolygon(arrowBrush, arrowHead);
                    }
                    else if (moveDistance < 0) // 向左移动
                    {
                        // 向左箭头 <-
                        g.DrawLine(arrowPen, centerX - 12, centerY, centerX + 12, centerY);
                        Point[] arrowHead = new Point[]
                        {
                            new Point(centerX - 12, centerY),
                            new Point(centerX - 6, centerY - 6),
                            new Point(centerX - 6, centerY + 6)
                        };
                        g.FillPolygon(arrowBrush, arrowHead);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the press to a cell, for example (95, 130) to column 2, row 3; a left press
        /// starts a drag and a right press deletes the first block covering that cell.
        /// </summary>
        private void CurrentGridPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (!isEditMode) return;

            int col = e.X / CELL_SIZE;
            int row = e.Y / CELL_SIZE;

            if (e.Button == MouseButtons.Left)
            {
                isDrawing = true;
                drawStart = new Point(col, row);
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A block covers the cell when it is on the same row and the column falls inside
                // Col to Col + Length − 1.
                var blockToDelete = currentState.Blocks.FirstOrDefault(b => b.Row == row && col >= b.Col && col < b.Col + b.Length);
                if (blockToDelete != null)
                {
                    currentState.Blocks.Remove(blockToDelete);
                    // The grid must be rebuilt after removal, or the freed cells would still block
                    // new blocks and gravity.
                    RebuildGrid();
                    currentGridPanel.Invalidate();
                }
            }
        }

        private void CurrentGridPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isEditMode || !isDrawing) return;
            currentGridPanel.Invalidate();
        }

        /// <summary>
        /// Creates a block from the press cell to the release cell when both lie on one row;
        /// releases outside the board are dropped.
        /// </summary>
        private void CurrentGridPanel_MouseUp(object sender, MouseEventArgs e)
        {
            if (!isEditMode || !isDrawing) return;

            int col = e.X / CELL_SIZE;
            int row = e.Y / CELL_SIZE;

            if (row >= 0 && row < GRID_HEIGHT && col >= 0 && col < GRID_WIDTH)
            {
                // Ordering the columns lets a drag in either direction work; dragging from column
                // 6 to column 3 gives start 3, end 6 and length 4.
                int startCol = Math.Min(drawStart.X, col);
                int endCol = Math.Max(drawStart.X, col);
                int length = endCol - startCol + 1;

                // A block is created only when the press and release are in the same row and span
                // at most 7 empty cells. Dragging in either direction works, since start and end
                // columns are ordered.
                if (drawStart.Y == row && length <= 7 && Enumerable.Range(startCol, length).All(c => currentState.Grid[row, c] == 0))
                {
                    // The id comes from the running counter, the colour is random, and special
                    // status and end come from the checkbox and combo box at release time.
                    var block = new Block
                    {
                        Id = nextBlockId++,
                        Row = row,
                        Col = startCol,
                        Length = length,
                        BlockColor = GetRandomColor(),
                        IsSpecial = chkSpecial.Checked,
                        SpecialEndPoint = cmbEndPoint.SelectedIndex
                    };
                    currentState.Blocks.Add(block);
                    RebuildGrid();
                    currentGridPanel.Invalidate();
                }
            }
            // Reset whether or not a block was made, so the next release needs a fresh press.
            isDrawing = false;
        }

        /// <summary>
        /// Picks uniformly from 30 fixed colours with the shared Random, so neighbouring blocks can
        /// repeat a colour.
        /// </summary>
        private Color GetRandomColor()
        {
            Color[] blockColors = new Color[]
            {
                Color.FromArgb(255, 192, 57, 43),   // 深红色
                Color.FromArgb(255, 231, 76, 60),   // 亮红色
                Color.FromArgb(255, 230, 126, 34),  // 深橙色
                Color.FromArgb(255, 243, 156, 18),  // 亮橙色
                Color.FromArgb(255, 241, 196, 15),  // 深黄色
                Color.FromArgb(255, 46, 204, 113),  // 深绿色
                Color.FromArgb(255, 39, 174, 96),   // 亮绿色
                Color.FromArgb(255, 26, 188, 156),  // 深青色
                Color.FromArgb(255, 22, 160, 133),  // 青绿色
                Color.FromArgb(255, 52, 152, 219),  // 深蓝色
                Color.FromArgb(255, 41, 128, 185),  // 亮蓝色
                Color.FromArgb(255, 142, 68, 173),  // 深紫色
                Color.FromArgb(255, 155, 89, 182),  // 亮紫色
                Color.FromArgb(255, 108, 92, 231),  // 靛蓝色
                
                // 饱满色彩方块 - 粉红系
                Color.FromArgb(255, 253, 121, 168), // 粉红色
                Color.FromArgb(255, 232, 67, 147),  // 玫红色
                Color.FromArgb(255, 255, 107, 129), // 珊瑚粉
                Color.FromArgb(255, 255, 159, 243), // 浅粉色
                
                // 饱满色彩方块 - 绿青系
                Color.FromArgb(255, 0, 184, 148),   // 翠绿色
                Color.FromArgb(255, 72, 219, 251),  // 天蓝色
                Color.FromArgb(255, 85, 239, 196),  // 薄荷绿
                Color.FromArgb(255, 129, 236, 236), // 浅青色
                
                // 饱满色彩方块 - 浅色系
                Color.FromArgb(255, 255, 234, 167), // 浅黄金
                Color.FromArgb(255, 250, 177, 160), // 浅橙红
                Color.FromArgb(255, 255, 118, 117), // 浅红色
                Color.FromArgb(255, 162, 155, 254), // 浅紫色
                Color.FromArgb(255, 116, 185, 255), // 浅蓝色
                
                // 饱满色彩方块 - 灰色系
                Color.FromArgb(255, 223, 230, 233), // 暖白灰
                Color.FromArgb(255, 178, 190, 195), // 暖灰色
                Color.FromArgb(255, 149, 165, 166)  // 灰色
            };
            return blockColors[random.Next(blockColors.Length)];
        }

        /// <summary>
        /// Refills currentState.Grid from its Blocks with each block's id in every on-board cell;
        /// where blocks overlap, the one later in the list wins, and cells off the board are
        /// skipped.
        /// </summary>
        private void RebuildGrid()
        {
            currentState.Grid = new int[GRID_HEIGHT, GRID_WIDTH];
            foreach (var block in currentState.Blocks)
            {
                for (int i = 0; i < block.Length; i++)
                {
                    int col = block.Col + i;
                    if (col >= 0 && col < GRID_WIDTH && block.Row >= 0 && block.Row < GRID_HEIGHT)
                    {
                        currentState.Grid[block.Row, col] = block.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles edit mode; leaving it settles the board, which can clear rows and raise Score,
        /// and then computes a new suggestion.
        /// </summary>
        private void BtnEdit_Click(object sender, EventArgs e)
        {
            isEditMode = !isEditMode;
            btnEdit.Text = isEditMode ? "完成修改" : "修改";
            lblInfo.Text = isEditMode ? "左键拖动创建方块，右键删除方块" : "修改完成，可以进行操作";
            
            // 当完成修改时，自动计算最优解
            if (!isEditMode)
            {
                // Unchecked so the next drawn block is normal unless L or R selects a special one
                // again.
                chkSpecial.Checked = false;
                ApplyPhysics(currentState);
                CalculateBestMove();
                UpdateUI();
            }
        }

        /// <summary>
        /// Space toggles editing, Enter acts as Next, and L or R arm the special-block options with
        /// the left or right end.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                BtnEdit_Click(sender, e);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                BtnNext_Click(sender, e);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.L)
            {
                chkSpecial.Checked = true;
                cmbEndPoint.SelectedIndex = 0;
                lblInfo.Text = "已选择：特殊方块（左端点）";
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.R)
            {
                chkSpecial.Checked = true;
                cmbEndPoint.SelectedIndex = 1;
                lblInfo.Text = "已选择：特殊方块（右端点）";
                e.Handled = true;
            }
        }

        // A focused button would take Enter as its own click, so Enter is passed on to
        // MainForm_KeyDown instead.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            return keyData != Keys.Return && base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Does nothing until a suggestion exists. It adopts the settled preview, including any
        /// score that preview earned, and then raises the board so row 11 is free for new input.
        /// </summary>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (previewState != null)
            {
                // The snapshot is taken before currentState is replaced, so Undo returns to the
                // board as it was before the suggested move.
                history.Add(currentState.Clone());
                currentState = previewState.Clone();
                ShiftUp();
                previewState = null;
                blockMoves = new Dictionary<int, int>();
                // Editing reopens because the next step is to draw the newly arrived blocks in row
                // 11.
                isEditMode = true;
                btnEdit.Text = "完成修改";
                lblInfo.Text = "请在最下方一行填入新方块，完成后点击'完成修改'";
                UpdateUI();
            }
        }

        /// <summary>
        /// Saves a snapshot and drops the suggestion so the user can delete and redraw blocks by
        /// hand before settling again.
        /// </summary>
        private void BtnCustom_Click(object sender, EventArgs e)
        {
            history.Add(currentState.Clone());
            previewState = null;
            blockMoves = new Dictionary<int, int>();
            isEditMode = true;
            btnEdit.Text = "完成修改";
            lblInfo.Text = "请自定义移动方块，完成后点击'完成修改'";
            UpdateUI();
        }

        /// <summary>
        /// Pops the latest snapshot and recomputes the suggestion for it, which may bring up the
        /// deadlock warning.
        /// </summary>
        private void BtnUndo_Click(object sender, EventArgs e)
        {
            if (history.Count > 0)
            {
                currentState = history[history.Count - 1].Clone();
                history.RemoveAt(history.Count - 1);
                CalculateBestMove();
                UpdateUI();
                lblInfo.Text = "已撤回上一步操作";
            }
        }

        /// <summary>
        /// Raises the board one row without applying a suggestion, then opens editing for the
        /// emptied bottom row.
        /// </summary>
        private void BtnInsert_Click(object sender, EventArgs e)
        {
            history.Add(currentState.Clone());
            ShiftUp();
            previewState = null;
            blockMoves = new Dictionary<int, int>();
            isEditMode = true;
            btnEdit.Text = "完成修改";
            lblInfo.Text = "所有方块已上移，请在最下方填入新方块";
            UpdateUI();
        }

        /// <summary>
        /// Resets the board, suggestion, undo stack and id counter; edit mode is left as it was.
        /// </summary>
        private void BtnClear_Click(object sender, EventArgs e)
        {
            currentState = new GameState();
            previewState = null;
            history.Clear();
            nextBlockId = 1;
            blockMoves = new Dictionary<int, int>();
            UpdateUI();
            lblInfo.Text = "棋盘已清空";
        }

        /// <summary>
        /// Moves every block up one row. Each block that reaches row −1 brings up its own game-over
        /// message, but play continues, and RebuildGrid leaves such blocks out of the grid.
        /// </summary>
        private void ShiftUp()
        {
            foreach (var block in currentState.Blocks)
            {
                block.Row--;
                if (block.Row < 0)
                {
                    MessageBox.Show("游戏结束！方块溢出棋盘！", "游戏结束", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // The grid must reflect the raised rows before gravity, because the fall checks read
            // Grid.
            RebuildGrid();
            
            // 上移后应用重力和消除
            ApplyPhysicsAfterShift(currentState);
        }
        
        /// <summary>
        /// Settles a board after a shift: blocks fall in repeated passes until none moves, then
        /// rows are cleared with combo counts added to the existing ComboCount.
        /// </summary>
        private void ApplyPhysicsAfterShift(GameState state)
        {
            bool moved;
            do
            {
                moved = false;
                // Lowest blocks are handled first so those above see them as already settled where
                // possible.
                var sortedBlocks = state.Blocks.OrderByDescending(b => b.Row).ToList();
                foreach (var block in sortedBlocks)
                {
                    // 上移后方块可以继续下降到第10行（索引）
                    while (block.Row < 10 && CanMoveDownToRow10(state, block))
                    {
                        block.Row++;
                        moved = true;
                    }
                }
                // The grid is refreshed only after a full pass, so the loop repeats until one pass
                // moves nothing.
                RebuildGridForState(state);
            }
            while (moved);
            
            // 应用重力后检查消除，消除后再应用重力
            CheckAndClearLinesAfterShift(state);
        }
        
        /// <summary>
        /// Alternates clearing and falling until a round changes nothing, since blocks that fall
        /// can complete new rows.
        /// </summary>
        private void CheckAndClearLinesAfterShift(GameState state)
        {
            bool hasChanges;
            do
            {
                hasChanges = false;
                bool anyCleared = false;
                // Declared inside the round, so the per-row bonus restarts at 90 in each clearing
                // round.
                int clearedCount = 0;
                
                // 检查并消除满行
                do
                {
                    anyCleared = false;
                    // 只检查第10行（索引）及以上的行
                    for (int row = 10; row >= 0; row--)
                    {
                        if (IsLineFull(state, row))
                        {
                            ClearLine(state, row);
                            clearedCount++;
                            anyCleared = true;
                            hasChanges = true;
                            // Each row cleared in a round is worth 50 more than the one before:
                            // three rows give 90 + 140 + 190 = 420.
                            state.Score += 90 + (clearedCount - 1) * 50;
                        }
                    }
                } while (anyCleared);
                
                if (clearedCount > 0)
                {
                    // Added to ComboCount rather than replacing it, unlike CheckAndClearLines.
                    state.ComboCount += clearedCount;
                }
                
                // 消除后应用重力（只下落不消除）
                bool moved;
                do
                {
                    moved = false;
                    var sortedBlocks = state.Blocks.OrderByDescending(b => b.Row).ToList();
                    foreach (var block in sortedBlocks)
                    {
                        // 消除后方块可以继续下降到第10行（索引）
                        while (block.Row < 10 && CanMoveDownToRow10(state, block))
                        {
                            block.Row++;
                            moved = true;
                            // Any fall counts as a change, so one more clearing round always
                            // follows.
                            hasChanges = true;
                        }
                    }
                    RebuildGridForState(state);
                }
                while (moved);
                
            } while (hasChanges);
        }
        
        /// <summary>
        /// A block can drop one row only while it is above row 10 and every cell directly below its
        /// span is empty or holds its own id.
        /// </summary>
        private bool CanMoveDownToRow10(GameState state, Block block)
        {
            if (block.Row >= 10) return false;
            for (int i = 0; i < block.Length; i++)
            {
                int col = block.Col + i;
                int nextRow = block.Row + 1;
                if (nextRow >= GRID_HEIGHT) return false;
                if (state.Grid[nextRow, col] != 0 && state.Grid[nextRow, col] != block.Id) return false;
            }
            return true;
        }
        
        /// <summary>
        /// Mutates the given state: used on currentState when editing ends and on a clone of each
        /// candidate during the search.
        /// </summary>
        private void ApplyPhysics(GameState state)
        {
            bool moved;
            do
            {
                moved = false;
                // 按行从下往上处理，确保下方方块先落下
                var sortedBlocks = state.Blocks.OrderByDescending(b => b.Row).ToList();
                foreach (var block in sortedBlocks)
                {
                    // A block keeps falling within this pass while the cells below it are free in
                    // the grid as it was at the pass start.
                    while (CanMoveDown(state, block))
                    {
                        block.Row++;
                        moved = true;
                    }
                }
                RebuildGridForState(state);
            }
            while (moved);

            // Clearing runs only after all falling has stopped.
            CheckAndClearLines(state);
        }

        /// <summary>
        /// Row 10 is the lowest resting row here too, so blocks drawn in row 11 never move down and
        /// row 11 is never cleared.
        /// </summary>
        private bool CanMoveDown(GameState state, Block block)
        {
            // 方块已在索引10行或更低时不能下落
            if (block.Row >= 10) return false;
            
            for (int i = 0; i < block.Length; i++)
            {
                int col = block.Col + i;
                int nextRow = block.Row + 1;
                if (nextRow >= GRID_HEIGHT) return false;
                if (state.Grid[nextRow, col] != 0 && state.Grid[nextRow, col] != block.Id) return false;
            }
            return true;
        }

        /// <summary>
        /// Scans rows 10 up to 0 and repeats until a full scan clears nothing; ClearLine lets
        /// blocks drop, which can fill other rows.
        /// </summary>
        private void CheckAndClearLines(GameState state)
        {
            // Declared outside the passes, so the bonus keeps rising across passes: the fourth row
            // cleared in one call is worth 90 + 3 × 50 = 240.
            int clearedCount = 0;
            bool hasChanges;
            do
            {
                hasChanges = false;
                for (int row = 10; row >= 0; row--)
                {
                    if (IsLineFull(state, row))
                    {
                        ClearLine(state, row);
                        clearedCount++;
                        hasChanges = true;
                        state.Score += 90 + (clearedCount - 1) * 50;
                    }
                }
            } while (hasChanges);
            // Overwrites ComboCount with the rows cleared by this call, so a call that clears
            // nothing sets it to 0.
            state.ComboCount = clearedCount;
        }

        /// <summary>
        /// A row is full when no column holds 0.
        /// </summary>
        private bool IsLineFull(GameState state, int row)
        {
            for (int col = 0; col < GRID_WIDTH; col++)
            {
                if (state.Grid[row, col] == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes one row's blocks, except that special blocks longer than one cell only shrink,
        /// then lets blocks above drop by at most one row.
        /// </summary>
        private void ClearLine(GameState state, int row)
        {
            // 获取需要消除的方块
            var blocksToClear = state.Blocks.Where(b => b.Row == row).ToList();
            var blocksToRemove = new List<Block>();
            
            foreach (var block in blocksToClear)
            {
                // A special block loses the cell opposite its marked end and keeps its row: at
                // column 3, length 4, index 1 it becomes column 4, length 3, covering columns 4 to
                // 6; with index 0 it keeps column 3 and drops column 6.
                if (block.IsSpecial && block.Length > 1)
                {
                    // 特殊方块：消除一个方块，保留剩余的方块并下落
                    if (block.SpecialEndPoint == 1) // 右端点，左移
                    {
                        block.Col += 1;
                    }
                    block.Length -= 1;
                    
                    if (block.Length <= 0)
                    {
                        blocksToRemove.Add(block);
                    }
                }
                else
                {
                    // 普通方块：完全消除
                    blocksToRemove.Add(block);
                }
            }
            
            // 移除完全消除的方块
            foreach (var block in blocksToRemove)
            {
                // Only blocks fully removed leave the list; shortened special blocks stay where
                // they are.
                state.Blocks.Remove(block);
            }
            
            // 让所有行在当前行以上的方块下落（重力规则）
            // 按行降序排序，从下往上处理，确保下落顺序正确
            var blocksAbove = state.Blocks.Where(b => b.Row < row).OrderByDescending(b => b.Row).ToList();
            
            // Each block above the cleared row tries to drop one row; lower blocks are handled
            // first, so their new rows are already set when higher blocks are checked.
            foreach (var block in blocksAbove)
            {
                int originalRow = block.Row;
                block.Row = block.Row + 1;
                
                // 检查方块下方是否有其他方块
                bool canFall = true;
                foreach (var otherBlock in state.Blocks)
                {
                    if (otherBlock == block) continue;
                    
                    // 检查是否在同一行且有重叠
                    if (otherBlock.Row == block.Row)
                    {
                        int blockStart = block.Col;
                        int blockEnd = block.Col + block.Length - 1;
                        int otherStart = otherBlock.Col;
                        int otherEnd = otherBlock.Col + otherBlock.Length - 1;
                        
                        // 检查是否有重叠
                        if (blockEnd >= otherStart && blockStart <= otherEnd)
                        {
                            canFall = false;
                            break;
                        }
                    }
                }
                
                if (!canFall)
                {
                    // A block blocked by any overlapping block on the target row returns to its
                    // old row.
                    block.Row = originalRow;
                }
            }
            
            // The grid must be rebuilt, because the caller's next IsLineFull call reads it.
            RebuildGridForState(state);
        }

        /// <summary>
        /// Runs the search on currentState, stores the settled winner as the preview and its shift
        /// as blockMoves, then reports a deadlock warning or a readable move list.
        /// </summary>
        private void CalculateBestMove()
        {
            GameState bestState;
            Dictionary<int, int> bestMoves;
            bool isDeadlock;
            FindBestMoveWithTracking(currentState, out bestState, out bestMoves, out isDeadlock);
            previewState = bestState;
            blockMoves = bestMoves;
            
            // 死局检测与提示
            if (isDeadlock)
            {
                lblInfo.ForeColor = Color.Red;
                lblInfo.Font = new Font("微软雅黑", 10, FontStyle.Bold);
                lblInfo.Text = "⚠️ 警告：面临死局！无论如何移动都无法获得高分，建议重新开始！";
                
                // 弹出警告对话框
                MessageBox.Show("检测到死局！\n\n当前局面无论如何移动都无法消除满行，建议重新开始游戏。", 
                    "死局警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                lblInfo.ForeColor = Color.Black;
                lblInfo.Font = new Font("微软雅黑", 10);
                int moveCount = 0;
                StringBuilder moveInfo = new StringBuilder();
                
                if (blockMoves != null)
                {
                    // Counts entries with a non-zero shift; the no-move candidate contributes
                    // none, which gives the "already best" message.
                    moveCount = blockMoves.Count(kvp => kvp.Value != 0);
                    if (moveCount > 0)
                    {
                        moveInfo.Append("移动方案：");
                        foreach (var kvp in blockMoves)
                        {
                            if (kvp.Value != 0)
                            {
                                // Rows in the text are those of currentState, where the block is
                                // now; a block at row 5 shifted by +2 adds " [5行 右移2格]".
                                var block = currentState.Blocks.FirstOrDefault(b => b.Id == kvp.Key);
                                if (block != null)
                                {
                                    string direction = kvp.Value > 0 ? "右" : "左";
                                    int distance = Math.Abs(kvp.Value);
                                    moveInfo.Append($" [{block.Row}行 {direction}移{distance}格]");
                                }
                            }
                        }
                    }
                }
                
                if (moveCount > 0)
                {
                    lblInfo.Text = $"最优解：需要移动 {moveCount} 个方块（绿色边框标记）\n{moveInfo.ToString()}";
                }
                else
                {
                    lblInfo.Text = "最优解：当前状态已是最优，无需移动方块";
                }
                previewGridPanel.Invalidate();
            }
        }

        /// <summary>
        /// Settles and scores every candidate slide, checks for a deadlock, then rescores the ten
        /// best with a one-step lookahead and keeps the highest.
        /// </summary>
        private void FindBestMoveWithTracking(GameState state, out GameState bestState, out Dictionary<int, int> bestMoves, out bool isDeadlock)
        {
            var possibleMoves = GeneratePossibleMovesWithInfo(state);
            // Defaults are the unchanged board with no moves, and they are what the caller gets
            // when a deadlock returns early.
            bestState = state.Clone();
            bestMoves = new Dictionary<int, int>();
            int bestScore = int.MinValue;
            isDeadlock = false;

            // 首先评估所有移动后的状态
            var moveEvaluations = new List<MoveEvaluation>();
            foreach (var moveInfo in possibleMoves)
            {
                // Each candidate is settled on a clone, so its ResultState stays as generated.
                var evaluateState = moveInfo.ResultState.Clone();
                ApplyPhysics(evaluateState);
                int score = EvaluateState(evaluateState);
                
                moveEvaluations.Add(new MoveEvaluation
                {
                    MoveInfo = moveInfo,
                    State = evaluateState,
                    Score = score
                });
            }

            // 死局检测：如果所有移动后的评分都很低，且没有可消除的行，则认为是死局
            if (moveEvaluations.Count > 0)
            {
                int maxScore = moveEvaluations.Max(e => e.Score);
                int avgScore = (int)moveEvaluations.Average(e => e.Score);
                
                // 死局判定：最高分仍然很低（表明移动后状态仍然很差）
                // 且没有任何移动能够产生可消除的行
                bool hasClearableLine = moveEvaluations.Any(e =>
                {
                    int fullLines = 0;
                    for (int r = 0; r < 11; r++)
                    {
                        if (IsLineFull(e.State, r)) fullLines++;
                    }
                    return fullLines > 0;
                });
                
                // 死局判定条件：最大分数非常低 + 平均分数偏低 + 没有可消除的行
                if (maxScore < -500 && avgScore < -300 && !hasClearableLine)
                {
                    isDeadlock = true;
                    return; // 直接返回，不需要继续搜索
                }
            }

            // 对评分最高的几个进行深度搜索
            moveEvaluations = moveEvaluations.OrderByDescending(e => e.Score).Take(10).ToList();

            foreach (var eval in moveEvaluations)
            {
                int deepScore = EvaluateStateWithDeepLookahead(eval.State);
                // A strict comparison keeps the first of any tied candidates.
                if (deepScore > bestScore)
                {
                    bestScore = deepScore;
                    bestState = eval.State;
                    // 只保存当前最优方案的移动信息，不累积之前的移动
                    bestMoves = new Dictionary<int, int>(eval.MoveInfo.Moves);
                }
            }
        }

        /// <summary>
        /// Pairs a candidate with its settled clone and that clone's immediate EvaluateState score.
        /// </summary>
        private class MoveEvaluation
        {
            public MoveInfo MoveInfo { get; set; }
            public GameState State { get; set; }
            public int Score { get; set; }
        }

        /// <summary>
        /// ResultState has the shifted block and a rebuilt grid but no gravity or clearing applied
        /// yet.
        /// </summary>
        private class MoveInfo
        {
            public GameState ResultState { get; set; }
            public Dictionary<int, int> Moves { get; set; } // 方块ID -> 位置变化量（正数向右，负数向左）
        }

        /// <summary>
        /// Blends a settled state's own score with the best immediate score among its next slides;
        /// boards with three blocks or fewer skip the lookahead.
        /// </summary>
        private int EvaluateStateWithDeepLookahead(GameState state)
        {
            int baseScore = EvaluateState(state);
            
            // 如果状态已经很好，不需要继续深度搜索
            if (state.Blocks.Count <= 3) // 方块较少，可以不用搜索
            {
                return baseScore;
            }

            // 深度搜索后续状态
            var subsequentMoves = GeneratePossibleMovesWithInfo(state);
            int maxSubsequentScore = int.MinValue;
            
            // 限制搜索范围
            int subCount = 0;
            foreach (var subMove in subsequentMoves)
            {
                // Only the first 15 candidates in generation order are tried, which favours blocks
                // near the front of the Blocks list.
                if (subCount >= 15) break;
                
                var testState = subMove.ResultState.Clone();
                ApplyPhysics(testState);
                int subScore = EvaluateState(testState);
                
                if (subScore > maxSubsequentScore)
                {
                    maxSubsequentScore = subScore;
                }
                subCount++;
            }

            // 加权组合当前得分和后续最佳得分
            if (maxSubsequentScore > int.MinValue)
            {
                // With a base of 100 and a best follow-up of 300 the result is 60 + 120 = 180; the
                // cast truncates toward zero.
                return (int)(baseScore * 0.6 + maxSubsequentScore * 0.4);
            }
            
            return baseScore;
        }

        private int EvaluateStateWithLookahead(GameState state)
        {
            int baseScore = EvaluateState(state);
            
            // 如果状态已经很好，不需要继续搜索
            if (state.Blocks.Count <= 3) // 方块较少，可以不用搜索
            {
                return baseScore;
            }

            // 搜索下一步的最佳移动
            int maxNextScore = int.MinValue;
            int nextCount = 0;

            foreach (var block in state.Blocks)
            {
                // 不移动最后一排的方块（不能下落了）
                if (block.Row == GRID_HEIGHT - 1) continue;
                
                // 限制搜索范围，只搜索前几个方块
                if (nextCount >= 5) break;

                // 尝试左移
                var leftMoveState = state.Clone();
                var leftBlock = leftMoveState.Blocks.First(b => b.Id == block.Id);
                leftBlock.Col--;
                if (IsValidPosition(leftMoveState, leftBlock))
                {
                    RebuildGridForState(leftMoveState);
                    ApplyPhysics(leftMoveState);
                    int nextScore = EvaluateState(leftMoveState);
                    maxNextScore = Math.Max(maxNextScore, nextScore);
                    nextCount++;
                }

                // 尝试右移
                var rightMoveState = state.Clone();
                var rightBlock = rightMoveState.Blocks.First(b => b.Id == block.Id);
                rightBlock.Col++;
                if (IsValidPosition(rightMoveState, rightBlock))
                {
                    RebuildGridForState(rightMoveState);
                    ApplyPhysics(rightMoveState);
                    int nextScore = EvaluateState(rightMoveState);
                    maxNextScore = Math.Max(maxNextScore, nextScore);
                    nextCount++;
                }
            }

            // 加权组合当前得分和下一步最佳得分
            if (maxNextScore > int.MinValue)
            {
                return (int)(baseScore * 0.7 + maxNextScore * 0.3);
            }

            return baseScore;
        }

        /// <summary>
        /// Produces every single-block slide plus the unchanged board, each as its own clone with
        /// the shift recorded by block id.
        /// </summary>
        private List<MoveInfo> GeneratePossibleMovesWithInfo(GameState state)
        {
            var moves = new List<MoveInfo>();
            
            foreach (var block in state.Blocks)
            {
                // 不移动最后一排的方块（不能下落了）
                if (block.Row == GRID_HEIGHT - 1) continue;
                
                int maxLeftSteps = 8;
                int maxRightSteps = 8;
                
                // 向左移动
                for (int i = 1; i <= maxLeftSteps; i++)
                {
                    var newState = state.Clone();
                    var newBlock = newState.Blocks.First(b => b.Id == block.Id);
                    newBlock.Col -= i;
                    // The clone's grid still marks the block's old cells with its own id, which
                    // IsValidPosition accepts, so only other blocks and the board edges stop the
                    // slide.
                    if (IsValidPosition(newState, newBlock))
                    {
                        // Refreshes the grid for the new position; gravity is left to the
                        // evaluator.
                        RebuildGridForState(newState);
                        // 记录移动信息：负数表示向左
                        var moveInfo = new MoveInfo
                        {
                            ResultState = newState,
                            Moves = new Dictionary<int, int>()
                        };
                        moveInfo.Moves[block.Id] = -i;
                        moves.Add(moveInfo);
                    }
                    else
                    {
                        break;
                    }
                }
                
                // 向右移动
                for (int i = 1; i <= maxRightSteps; i++)
                {
                    var newState = state.Clone();
                    var newBlock = newState.Blocks.First(b => b.Id == block.Id);
                    newBlock.Col += i;
                    if (IsValidPosition(newState, newBlock))
                    {
                        RebuildGridForState(newState);
                        // 记录移动信息：正数表示向右
                        var moveInfo = new MoveInfo
                        {
                            ResultState = newState,
                            Moves = new Dictionary<int, int>()
                        };
                        moveInfo.Moves[block.Id] = i;
                        moves.Add(moveInfo);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // The unchanged board is always a candidate, so the list is never empty even when no
            // block can move.
            moves.Add(new MoveInfo
            {
                ResultState = state.Clone(),
                Moves = new Dictionary<int, int>()
            });

            return moves;
        }
        
        private List<GameState> GeneratePossibleMoves(GameState state)
        {
            var moves = new List<GameState>();
            
            foreach (var block in state.Blocks)
            {
                // 不移动最后一排的方块（不能下落了）
                if (block.Row == GRID_HEIGHT - 1) continue;
                
                int maxLeftSteps = 8;
                int maxRightSteps = 8;
                
                for (int i = 1; i <= maxLeftSteps; i++)
                {
                    var newState = state.Clone();
                    var newBlock = newState.Blocks.First(b => b.Id == block.Id);
                    newBlock.Col -= i;
                    if (IsValidPosition(newState, newBlock))
                    {
                        RebuildGridForState(newState);
                        moves.Add(newState);
                    }
                    else
                    {
                        break;
                    }
                }
                
                for (int i = 1; i <= maxRightSteps; i++)
                {
                    var newState = state.Clone();
                    var newBlock = newState.Blocks.First(b => b.Id == block.Id);
                    newBlock.Col += i;
                    if (IsValidPosition(newState, newBlock))
                    {
                        RebuildGridForState(newState);
                        moves.Add(newState);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            moves.Add(state.Clone());

            return moves;
        }

        /// <summary>
        /// The block must lie inside columns 0 to 8, and each of its cells must be empty or already
        /// hold its own id. A block pushed above the top (row -1) cannot move.
        /// </summary>
        private bool IsValidPosition(GameState state, Block block)
        {
            // Column 7 with length 3 fails because 7 + 3 = 10 exceeds 9.
            if (block.Row < 0 || block.Col < 0 || block.Col + block.Length > GRID_WIDTH) return false;
            for (int i = 0; i < block.Length; i++)
            {
                int col = block.Col + i;
                if (state.Grid[block.Row, col] != 0 && state.Grid[block.Row, col] != block.Id) return false;
            }
            return true;
        }

        /// <summary>
        /// Same rebuild as RebuildGrid but for any state, so candidate clones get a grid that
        /// matches their own blocks.
        /// </summary>
        private void RebuildGridForState(GameState state)
        {
            state.Grid = new int[GRID_HEIGHT, GRID_WIDTH];
            foreach (var block in state.Blocks)
            {
                for (int i = 0; i < block.Length; i++)
                {
                    int col = block.Col + i;
                    if (col >= 0 && col < GRID_WIDTH && block.Row >= 0 && block.Row < GRID_HEIGHT)
                    {
                        state.Grid[block.Row, col] = block.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Heuristic score where higher is better; it reads the state without changing it and
        /// weights cleared-line score far above board shape.
        /// </summary>
        private int EvaluateState(GameState state)
        {
            int score = 0;
            
            // 1. 核心奖励：当前消除得分
            score += state.Score * 20;
            
            // 2. 连击奖励
            if (state.ComboCount > 1)
            {
                // A combo counts only from 2 upward: a combo of 3 adds 300.
                score += state.ComboCount * 100;
            }

            // 3. 行填充度分析 - 关键优化
            int almostFullRows = 0; // 接近满行的行数（7或8）
            // Row fill is judged over rows 0 to 10; the entry row is not counted.
            for (int row = 0; row < 11; row++)
            {
                int filledCount = 0;
                for (int col = 0; col < GRID_WIDTH; col++)
                {
                    if (state.Grid[row, col] != 0) filledCount++;
                }
                
                // 满行：大奖励
                if (filledCount == GRID_WIDTH)
                {
                    score += 200;
                }
                // 8/9填充：重奖，这是最重要的指标
                else if (filledCount == 8)
                {
                    // A row with exactly one gap earns 80 and counts toward the bonus for
                    // near-full rows.
                    score += 80;
                    almostFullRows++;
                }
                // 7/9填充：较高奖励
                else if (filledCount == 7)
                {
                    score += 40;
                    almostFullRows++;
                }
                // 5/9及以上：小奖励（鼓励建立底层）
                else if (filledCount >= 5)
                {
                    score += 15;
                }
                // 稀疏行：惩罚
                else if (filledCount <= 2 && filledCount > 0)
                {
                    // Rows with one or two filled cells cost 5; empty rows and rows with 3 or 4
                    // cells score nothing.
                    score -= 5;
                }
            }
            
            // 多个接近满行的奖励（这种状态最容易消除）
            if (almostFullRows >= 2)
            {
                // Two or more near-full rows earn 30 each on top: three such rows add 90.
                score += almostFullRows * 30;
            }

            // 4. 高度惩罚（越低越好）- 但优先级低于填充奖励
            int totalHeight = 0;
            int maxHeight = 0;
            // A column's height is 12 minus its topmost filled row, so a lone block in row 11
            // gives 1 and an empty column gives 0; row 11 counts here.
            for (int col = 0; col < GRID_WIDTH; col++)
            {
                int colHeight = 0;
                for (int row = 0; row < GRID_HEIGHT; row++)
                {
                    if (state.Grid[row, col] != 0)
                    {
                        colHeight = GRID_HEIGHT - row;
                        break;
                    }
                }
                totalHeight += colHeight;
                maxHeight = Math.Max(maxHeight, colHeight);
            }
            
            // Integer division: total height 40 gives 4, a penalty of 32.
            int avgHeight = totalHeight / GRID_WIDTH;
            // 平均高度惩罚
            score -= avgHeight * 8;
            
            // 最大高度惩罚
            if (maxHeight >= 10)
            {
                // Only heights of 10 or more cost extra: height 11 costs 100.
                score -= (maxHeight - 9) * 50;
            }

            // 5. 列高度一致性
            int[] columnHeights = new int[GRID_WIDTH];
            for (int col = 0; col < GRID_WIDTH; col++)
            {
                for (int row = 0; row < GRID_HEIGHT; row++)
                {
                    if (state.Grid[row, col] != 0)
                    {
                        columnHeights[col] = GRID_HEIGHT - row;
                        break;
                    }
                }
            }
            
            int totalHeightDiff = 0;
            // Sums the height differences of the 8 adjacent column pairs, 3 points each.
            for (int i = 0; i < 8; i++)
            {
                int diff = Math.Abs(columnHeights[i] - columnHeights[i + 1]);
                totalHeightDiff += diff;
            }
            // 相邻列高度差惩罚
            score -= totalHeightDiff * 3;

            // 6. 空洞惩罚（方块下方有空格）
            int shallowHoles = 0;  // 方块下方前两格的空洞
            int deepHoles = 0;  // 更深的空洞
            // Counts empty cells below a column's first filled cell; a filled cell at row 5, gaps
            // at rows 6–8, then another filled cell gives 2 shallow and 1 deep hole, costing 24 +
            // 25.
            for (int col = 0; col < GRID_WIDTH; col++)
            {
                bool foundBlock = false;
                int holesInColumn = 0;
                for (int row = 0; row < GRID_HEIGHT; row++)
                {
                    if (state.Grid[row, col] != 0)
                    {
                        foundBlock = true;
                        // Each filled cell restarts the run, so every gap below a block is counted
                        // from its own top.
                        holesInColumn = 0;
                    }
                    else if (foundBlock)
                    {
                        holesInColumn++;
                        if (holesInColumn <= 2)
                            shallowHoles++;
                        else
                            deepHoles++;
                    }
                }
            }
            // 空洞惩罚
            score -= shallowHoles * 12;
            score -= deepHoles * 25;

            // 7. 特殊方块惩罚和优化
            int specialBlockCount = state.Blocks.Count(b => b.IsSpecial);
            if (specialBlockCount > 0)
            {
                score -= specialBlockCount * 5;
                // 特殊方块越往下越好
                foreach (var block in state.Blocks.Where(b => b.IsSpecial))
                {
                    // Higher special blocks cost more: row 11 costs 3 and row 2 costs 30, on top
                    // of 5 per special block.
                    int heightFactor = GRID_HEIGHT - block.Row;
                    score -= heightFactor * 3;
                }
            }

            // 8. 空列过多的惩罚
            int emptyColumns = 0;
            // Emptiness is judged over rows 0 to 10, so a column holding blocks only in row 11
            // counts as empty.
            for (int col = 0; col < GRID_WIDTH; col++)
            {
                bool isEmpty = true;
                for (int row = 0; row < 11; row++)
                {
                    if (state.Grid[row, col] != 0)
                    {
                        isEmpty = false;
                        break;
                    }
                }
                if (isEmpty) emptyColumns++;
            }
            // 只有超过3个空列时才开始惩罚（避免过于集中）
            if (emptyColumns > 3)
            {
                // Five empty columns cost (5 − 3) × 15 = 30.
                score -= (emptyColumns - 3) * 15;
            }

            // 9. 行内碎片惩罚（同一行中分散的方块段过多）
            int fragmentPenalty = 0;
            // Counts runs of filled cells per row; a row with three separate runs costs 5, and
            // four runs cost 10.
            for (int row = 0; row < 11; row++)
            {
                int filledRuns = 0;
                bool inFilledRun = false;
                for (int col = 0; col < GRID_WIDTH; col++)
                {
                    if (state.Grid[row, col] != 0)
                    {
                        if (!inFilledRun)
                        {
                            filledRuns++;
                            inFilledRun = true;
                        }
                    }
                    else
                    {
                        inFilledRun = false;
                    }
                }
                // 方块段过多惩罚
                if (filledRuns > 2)
                {
                    fragmentPenalty += (filledRuns - 2) * 5;
                }
            }
            score -= fragmentPenalty;

            return score;
        }

        /// <summary>
        /// Repaints both panels and shows currentState's score; it does not recompute the
        /// suggestion.
        /// </summary>
        private void UpdateUI()
        {
            currentGridPanel.Invalidate();
            previewGridPanel.Invalidate();
            lblScore.Text = "得分: " + currentState.Score;
        }
        
        // 保存游戏状态到文件
        private void SaveGameState(bool isAutoSave = false)
        {
            try
            {
                // The name has minute precision, so saves within the same minute overwrite one
                // file; ordering for loading and pruning uses LastWriteTime, not the name.
                string fileName = DateTime.Now.ToString("MMdd_HHmm") + ".sav";
                string filePath = Path.Combine(SAVE_DIRECTORY, fileName);
                
                // Writes four header lines (score, combo, next id, block count), then one
                // comma-separated line per block in the order LoadGameState reads them.
                using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    // 保存分数和连击数
                    writer.WriteLine(currentState.Score);
                    writer.WriteLine(currentState.ComboCount);
                    writer.WriteLine(nextBlockId);
                    writer.WriteLine(currentState.Blocks.Count);
                    
                    // 保存方块信息：ID, 行, 列, 长度, 颜色, 是否特殊, 端点
                    foreach (var block in currentState.Blocks)
                    {
                        // The colour is stored as a signed ARGB integer and the special flag as 1
                        // or 0.
                        writer.WriteLine($"{block.Id},{block.Row},{block.Col},{block.Length},{block.BlockColor.ToArgb()},{(block.IsSpecial ? 1 : 0)},{block.SpecialEndPoint}");
                    }
                }
                
                // 只有手动保存时才显示提示
                if (!isAutoSave)
                {
                    lblInfo.Text = "游戏已保存到: " + fileName;
                }
                
                // 清理旧的存档文件（只保留最近10个）
                CleanOldSaveFiles();
            }
            catch (Exception ex)
            {
                // A failure brings up a message box even during a silent autosave.
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // 从文件加载游戏状态
        private bool LoadGameState(string filePath)
        {
            // A file that fails part way leaves the board and the next id as they were.
            var stateBefore = currentState.Clone();
            int nextBlockIdBefore = nextBlockId;
            try
            {
                // Reads fields in the same order SaveGameState writes them; a missing line or
                // field makes parsing throw, which leads to the restore below.
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    // 读取分数和连击数
                    currentState.Score = int.Parse(reader.ReadLine());
                    currentState.ComboCount = int.Parse(reader.ReadLine());
                    nextBlockId = int.Parse(reader.ReadLine());
                    int blockCount = int.Parse(reader.ReadLine());
                    
                    // 读取方块信息
                    currentState.Blocks.Clear();
                    for (int i = 0; i < blockCount; i++)
                    {
                        string line = reader.ReadLine();
                        string[] parts = line.Split(',');
                        var block = new Block
                        {
                            Id = int.Parse(parts[0]),
                            Row = int.Parse(parts[1]),
                            Col = int.Parse(parts[2]),
                            Length = int.Parse(parts[3]),
                            BlockColor = Color.FromArgb(int.Parse(parts[4])),
                            IsSpecial = int.Parse(parts[5]) == 1,
                            SpecialEndPoint = int.Parse(parts[6])
                        };
                        currentState.Blocks.Add(block);
                    }
                }
                
                // Blocks are placed exactly as saved; no gravity or clearing runs on load.
                RebuildGrid();
                previewState = null;
                blockMoves = new Dictionary<int, int>();
                // Old snapshots belong to the previous board, so Undo cannot cross a load.
                history.Clear();
                return true;
            }
            catch (Exception ex)
            {
                currentState = stateBefore;
                nextBlockId = nextBlockIdBefore;
                MessageBox.Show("加载失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        
        // 加载最新的存档
        private void LoadLatestSave()
        {
            // Loads the most recently written .sav at startup; LoadGameState shows its own error,
            // and any other error is ignored so the form still opens.
            try
            {
                if (!Directory.Exists(SAVE_DIRECTORY)) return;
                
                var directory = new DirectoryInfo(SAVE_DIRECTORY);
                var files = directory.GetFiles("*.sav");
                
                if (files.Length == 0) return;
                
                // 按修改时间排序，获取最新的存档
                var latestFile = files.OrderByDescending(f => f.LastWriteTime).First();
                
                if (LoadGameState(latestFile.FullName))
                {
                    lblInfo.Text = "已自动加载残局: " + latestFile.Name;
                }
            }
            catch
            {
                // 加载失败不影响程序运行
            }
        }
        
        // 清理旧的存档文件
        private void CleanOldSaveFiles()
        {
            // Keeps the 10 most recently written .sav files and deletes the rest, ignoring any
            // error.
            try
            {
                var directory = new DirectoryInfo(SAVE_DIRECTORY);
                var files = directory.GetFiles("*.sav")
                    .OrderByDescending(f => f.LastWriteTime)
                    .Skip(10) // 保留最近10个
                    .ToArray();
                
                foreach (var file in files)
                {
                    file.Delete();
                }
            }
            catch
            {
                // 清理失败不影响程序运行
            }
        }
        
        // 保存按钮点击事件
        private void BtnSave_Click(object sender, EventArgs e)
        {
            SaveGameState(false);
        }
        
        // 加载按钮点击事件
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            // Lists saves newest first in a modal dialog and loads the chosen one; the list index
            // maps straight into the files array because both use the same order.
            try
            {
                if (!Directory.Exists(SAVE_DIRECTORY))
                {
                    MessageBox.Show("没有找到存档文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                var directory = new DirectoryInfo(SAVE_DIRECTORY);
                var files = directory.GetFiles("*.sav").OrderByDescending(f => f.LastWriteTime).ToArray();
                
                if (files.Length == 0)
                {
                    MessageBox.Show("没有找到存档文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // 创建选择对话框
                Form loadForm = new Form();
                loadForm.Text = "选择存档";
                loadForm.Size = new Size(400, 300);
                loadForm.StartPosition = FormStartPosition.CenterParent;
                
                ListBox listBox = new ListBox();
                listBox.Location = new Point(10, 10);
                listBox.Size = new Size(360, 200);
                
                foreach (var file in files)
                {
                    listBox.Items.Add(file.Name + " - " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                // Preselects the newest save so pressing Load at once loads it.
                listBox.SelectedIndex = 0;
                
                loadForm.Controls.Add(listBox);
                
                Button okButton = new Button();
                okButton.Text = "加载";
                okButton.Location = new Point(200, 220);
                okButton.Size = new Size(80, 30);
                // A button with a DialogResult closes the modal dialog and returns that result
                // from ShowDialog.
                okButton.DialogResult = DialogResult.OK;
                loadForm.Controls.Add(okButton);
                
                Button cancelButton = new Button();
                cancelButton.Text = "取消";
                cancelButton.Location = new Point(290, 220);
                cancelButton.Size = new Size(80, 30);
                cancelButton.DialogResult = DialogResult.Cancel;
                loadForm.Controls.Add(cancelButton);
                
                if (loadForm.ShowDialog() == DialogResult.OK && listBox.SelectedIndex >= 0)
                {
                    var selectedFile = files[listBox.SelectedIndex];
                    if (LoadGameState(selectedFile.FullName))
                    {
                        lblInfo.Text = "已加载存档: " + selectedFile.Name;
                        UpdateUI();
                    }
                }
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here.
                loadForm.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Windows Forms needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Must be called before the first window is created, so it comes before the form is
            // constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
