/*
 * Wraps a message string; ToString returns that string unchanged.
 */
namespace Eagle._Components.Public
{
  public sealed class Result
  {
    public Result(string value)
    {
      this.value = value;
    }

    private readonly string value;

    public override string ToString()
    {
      return value;
    }
  }
}
