/*
 * Holds one block's position, length, colour, special flag with its endpoint, and Id as settable
 * properties; Clone lets callers change a copy without altering the original.
 */
using System.Drawing; // For Color

namespace BlockPuzzleGame
{
    public class Block
    {
        public int Row { get; set; }
        public int Col { get; set; }
        public int Length { get; set; }
        public Color BlockColor { get; set; }
        public bool IsSpecial { get; set; }
        public int SpecialEndPoint { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Each of the seven properties is copied, and Color is a value type, so the new Block
        /// shares no state with this one.
        /// </summary>
        public Block Clone()
        {
            return new Block
            {
                Row = this.Row,
                Col = this.Col,
                Length = this.Length,
                BlockColor = this.BlockColor,
                IsSpecial = this.IsSpecial,
                SpecialEndPoint = this.SpecialEndPoint,
                Id = this.Id
            };
        }
    }
}
