using Eagle._Components.Public;

internal static class ResultFactory
{
  internal static Result FromString(string value)
  {
    return new Result(value);
  }
}

// The hidden strings are not part of this library: each one is named by its number alone.
internal static class HiddenStrings
{
  internal static string Get(int id)
  {
    return "#" + id;
  }
}

internal static class HiddenNumbers
{
  internal static int Get(int id)
  {
    switch (id)
    {
      case 804:
      case 816:
      case 832:
      case 844:
      case 848:
      case 860:
      case 872:
        return 1;
      default:
        return 0;
    }
  }
}
