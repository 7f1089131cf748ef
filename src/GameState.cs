/*
 * Stores a game snapshot made of an integer grid, the block list, the score and the combo count;
 * Clone gives an independent copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace BlockPuzzleGame
{
    public class GameState
    {
        public int[,] Grid { get; set; }
        public List<Block> Blocks { get; set; }
        public int Score { get; set; }
        public int ComboCount { get; set; }

        public GameState()
        {
            // Every cell starts at zero; the first index runs 0 to 11, the second 0 to 8.
            Grid = new int[12, 9];
            Blocks = new List<Block>();
            Score = 0;
            ComboCount = 0;
        }

        public GameState Clone()
        {
            // Array.Clone is enough for an int grid, and each Block is cloned so both list and
            // blocks are new.
            return new GameState
            {
                Grid = (int[,])this.Grid.Clone(),
                Blocks = this.Blocks.Select(b => b.Clone()).ToList(),
                Score = this.Score,
                ComboCount = this.ComboCount
            };
        }
    }
}
