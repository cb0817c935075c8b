/*
 * Checks the DictionaryHelper statics against a fresh two-entry map from Make, holding a mapped to
 * 1 and b mapped to 2. Each helper is expected to return true on success and false on failure,
 * filling the ref Result with a non-empty message when it fails. The out and ref parameters carry
 * the copied keys, the found value, an added flag or a cleared count. Success paths come first,
 * then the null dictionary, null key, absent key and add-only-on-existing-key failures.
 */
using System.Collections.Generic;
using Eagle._Components.Public;
using Utilities;
using Xunit;

namespace Tests
{
  public class DictionaryHelperTests
  {
    /// <summary>
    /// Each call builds a new map, so no test sees another test's changes.
    /// </summary>
    private static Dictionary<string, int> Make()
    {
      return new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
    }

    [Fact]
    public void GetKeysReturnsACopy()
    {
      var dictionary = Make();
      List<string> keys;
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.GetKeys(dictionary, out keys, ref error));
      // Adding after the call shows that keys is a separate list, not a live view of the
      // dictionary.
      dictionary.Add("c", 3);
      Assert.Equal(new[] { "a", "b" }, keys);
      Assert.Null(error);
    }

    [Fact]
    public void GetValueFindsValue()
    {
      int value;
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.GetValue(Make(), "b", out value, ref error));
      Assert.Equal(2, value);
    }

    [Fact]
    public void SetValueAddOnlyAddsNewKey()
    {
      var dictionary = Make();
      bool added = false;
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.SetValue(dictionary, "c", 3, true, ref added, ref error));
      Assert.True(added);
      Assert.Equal(3, dictionary["c"]);
      Assert.Null(error);
    }

    [Fact]
    public void SetValueReplacesAndAdds()
    {
      var dictionary = Make();
      // Starts true, so the first call must clear it when it replaces an existing key.
      bool added = true;
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.SetValue(dictionary, "a", 10, false, ref added, ref error));
      Assert.False(added);
      Assert.Equal(10, dictionary["a"]);
      // A missing key with add-only off is added, which sets added back to true.
      Assert.True(DictionaryHelper<string, int>.SetValue(dictionary, "c", 3, false, ref added, ref error));
      Assert.True(added);
      Assert.Equal(3, dictionary["c"]);
    }

    [Fact]
    public void RemoveKeyRemoves()
    {
      var dictionary = Make();
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.RemoveKey(dictionary, "a", ref error));
      Assert.False(dictionary.ContainsKey("a"));
    }

    [Fact]
    public void ClearAllReportsCount()
    {
      var dictionary = Make();
      int count = 0;
      Result error = null;
      Assert.True(DictionaryHelper<string, int>.ClearAll(dictionary, ref count, ref error));
      // Make's two entries give a count of 2.
      Assert.Equal(2, count);
      Assert.Empty(dictionary);
    }

    [Fact]
    public void NullDictionaryFailsEveryHelper()
    {
      List<string> keys;
      int value, count = 0;
      bool added = false;
      Result error = null;
      Assert.False(DictionaryHelper<string, int>.GetKeys(null, out keys, ref error));
      // error?.ToString() turns a null error into null, which counts as empty, so each check fails
      // unless a message was set.
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      // Reset between calls so each helper's own message is checked, not one left over from the
      // call before.
      error = null;
      Assert.False(DictionaryHelper<string, int>.GetValue(null, "a", out value, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      Assert.False(DictionaryHelper<string, int>.SetValue(null, "a", 1, false, ref added, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      Assert.False(DictionaryHelper<string, int>.RemoveKey(null, "a", ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      Assert.False(DictionaryHelper<string, int>.ClearAll(null, ref count, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
    }

    [Fact]
    public void NullKeyFails()
    {
      int value;
      bool added = false;
      Result error = null;
      Assert.False(DictionaryHelper<string, int>.GetValue(Make(), null, out value, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      // A null key must fail even in add-only mode, before any insert is tried.
      Assert.False(DictionaryHelper<string, int>.SetValue(Make(), null, 1, true, ref added, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      Assert.False(DictionaryHelper<string, int>.RemoveKey(Make(), null, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
    }

    [Fact]
    public void AbsentKeyFails()
    {
      int value;
      Result error = null;
      // z is not among Make's keys, so both lookup and removal are expected to fail.
      Assert.False(DictionaryHelper<string, int>.GetValue(Make(), "z", out value, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      error = null;
      Assert.False(DictionaryHelper<string, int>.RemoveKey(Make(), "z", ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
    }

    [Fact]
    public void AddOnlyOnExistingKeyFails()
    {
      var dictionary = Make();
      bool added = false;
      Result error = null;
      // The key exists and add-only is set, so the call fails, added stays false and the old value
      // 1 is kept.
      Assert.False(DictionaryHelper<string, int>.SetValue(dictionary, "a", 10, true, ref added, ref error));
      Assert.False(string.IsNullOrEmpty(error?.ToString()));
      Assert.False(added);
      Assert.Equal(1, dictionary["a"]);
    }
  }
}
