/*
 * Value type for a grid cell with value equality: == compares X and Y, Equals accepts only a boxed
 * IntPoint, and ToString writes "X,Y", for example "3,7".
 */
namespace LE.Model
{
    /// <summary>A cell position on a grid.</summary>
    public struct IntPoint
    {
        public int X;
        public int Y;

        public IntPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static bool operator ==(IntPoint a, IntPoint b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(IntPoint a, IntPoint b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is IntPoint && this == (IntPoint)obj;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR: (1,2) gives 397 ^ 2 = 399.
            return X * 397 ^ Y;
        }

        public override string ToString()
        {
            return X + "," + Y;
        }
    }
}
