/*
 * Wraps Dictionary reads and writes in static generic helpers that report failures through a ref
 * Result rather than by throwing. Each method rejects a null dictionary before touching it, and
 * the methods that take a key also reject a null key. Every outcome returns a bool read from its
 * own HiddenNumbers entry. Error text comes from HiddenStrings by index: 2243 for a null
 * dictionary, 2357 for a null key and 2380 for a missing key. The class has no fields, so calls
 * share no state.
 */
using System.Collections.Generic;

namespace Utilities
{
  [Eagle._Attributes.ObjectIdAttribute("a9faf2b6-b6be-4208-8741-b33a420e6534")]
  internal static class DictionaryHelper<TKey, TValue>
  {
    public static bool GetKeys(
      Dictionary<TKey, TValue> dictionary,
      out List<TKey> keys,
      ref Eagle._Components.Public.Result error)
    {
      if (dictionary == null)
      {
        keys = null;
        error = ResultFactory.FromString(HiddenStrings.Get(2243));
        return HiddenNumbers.Get(796) != 0;
      }
      Dictionary<TKey, TValue>.KeyCollection keyCollection = dictionary.Keys;
      if (keyCollection == null)
      {
        keys = null;
        error = ResultFactory.FromString(HiddenStrings.Get(2280));
        return HiddenNumbers.Get(800) != 0;
      }
      // Copies the keys into a new list presized to the key count, so later changes to the
      // dictionary leave the returned list as it is; three keys give capacity three, filled by one
      // AddRange.
      keys = new List<TKey>(keyCollection.Count);
      keys.AddRange(keyCollection);
      return HiddenNumbers.Get(804) != 0;
    }

    public static bool GetValue(
      Dictionary<TKey, TValue> dictionary,
      TKey key,
      out TValue value,
      ref Eagle._Components.Public.Result error)
    {
      if (dictionary == null)
      {
        value = default(TValue);
        error = ResultFactory.FromString(HiddenStrings.Get(2243));
        return HiddenNumbers.Get(808) != 0;
      }
      // Dictionary throws on a null key, so it is rejected here first.
      if (key == null)
      {
        value = default(TValue);
        error = ResultFactory.FromString(HiddenStrings.Get(2357));
        return HiddenNumbers.Get(812) != 0;
      }
      // TryGetValue sets value to default(TValue) when the key is absent, so value is assigned on
      // every path.
      if (dictionary.TryGetValue(key, out value))
        return HiddenNumbers.Get(816) != 0;
      error = ResultFactory.FromString(HiddenStrings.Get(2380));
      return HiddenNumbers.Get(820) != 0;
    }

    public static bool SetValue(
      Dictionary<TKey, TValue> dictionary,
      TKey key,
      TValue value,
      bool addOnly,
      ref bool added,
      ref Eagle._Components.Public.Result error)
    {
      if (dictionary == null)
      {
        error = ResultFactory.FromString(HiddenStrings.Get(2243));
        return HiddenNumbers.Get(824) != 0;
      }
      if (key == null)
      {
        error = ResultFactory.FromString(HiddenStrings.Get(2357));
        return HiddenNumbers.Get(828) != 0;
      }
      // Existence is checked once up front because Add throws on a duplicate key. In add-only mode
      // an existing key sets error from string 2411 and leaves both the dictionary and added
      // untouched; the return value compares that existence with a HiddenNumbers entry.
      bool exists = dictionary.ContainsKey(key);
      if (addOnly)
      {
        if (exists)
          error = ResultFactory.FromString(HiddenStrings.Get(2411));
        else
        {
          dictionary.Add(key, value);
          added = HiddenNumbers.Get(832) != 0;
        }
        return (exists ? 1 : 0) == HiddenNumbers.Get(836);
      }
      // Otherwise an existing key is overwritten through the indexer and a new key is added, and
      // each branch sets added from a different HiddenNumbers entry.
      if (exists)
      {
        dictionary[key] = value;
        added = HiddenNumbers.Get(840) != 0;
      }
      else
      {
        dictionary.Add(key, value);
        added = HiddenNumbers.Get(844) != 0;
      }
      return HiddenNumbers.Get(848) != 0;
    }

    public static bool RemoveKey(
      Dictionary<TKey, TValue> dictionary,
      TKey key,
      ref Eagle._Components.Public.Result error)
    {
      if (dictionary == null)
      {
        error = ResultFactory.FromString(HiddenStrings.Get(2243));
        return HiddenNumbers.Get(852) != 0;
      }
      if (key == null)
      {
        error = ResultFactory.FromString(HiddenStrings.Get(2357));
        return HiddenNumbers.Get(856) != 0;
      }
      // Remove signals an absent key through its bool, and that case uses the same missing-key
      // message as GetValue.
      if (dictionary.Remove(key))
        return HiddenNumbers.Get(860) != 0;
      error = ResultFactory.FromString(HiddenStrings.Get(2380));
      return HiddenNumbers.Get(864) != 0;
    }

    public static bool ClearAll(
      Dictionary<TKey, TValue> dictionary,
      ref int count,
      ref Eagle._Components.Public.Result error)
    {
      if (dictionary == null)
      {
        error = ResultFactory.FromString(HiddenStrings.Get(2243));
        return HiddenNumbers.Get(868) != 0;
      }
      // Count is read before Clear so it reports how many entries were removed, so five entries
      // give five; a null dictionary leaves count as the caller passed it.
      count = dictionary.Count;
      dictionary.Clear();
      return HiddenNumbers.Get(872) != 0;
    }
  }
}
