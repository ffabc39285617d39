/*
 * Plain data holders: Pos is a top-left point, Metric adds a size, and Dim is a size alone.
 */
namespace ZendeNex
{
  public class Pos
  {
    public double Top;
    public double Left;
  }

  public class Metric : Pos
  {
    public double Width;
    public double Height;
  }

  public class Dim
  {
    public double Width;
    public double Height;
  }
}
