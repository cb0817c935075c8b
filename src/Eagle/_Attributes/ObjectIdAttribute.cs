/*
 * An attribute whose constructor takes a string and keeps no state.
 */
using System;

namespace Eagle._Attributes
{
  public sealed class ObjectIdAttribute : Attribute
  {
    public ObjectIdAttribute(string value)
    {
    }
  }
}
