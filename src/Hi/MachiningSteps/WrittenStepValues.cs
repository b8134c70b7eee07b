/*
 * Stores string-keyed objects under a single lock and creates the ordinally compared dictionary
 * only on the first non-null Set. TakeForWrite marks the store as taken and returns a copy of its
 * entries. Later Set calls still change the map but return true, so the caller learns that its
 * value missed that copy.
 */
using System;
using System.Collections.Generic;

namespace Hi.MachiningSteps;

/// <summary>Thread-safe mutable keyed-value carrier whose entries can be taken for writing.</summary>
public sealed class WrittenStepValues
{
  private readonly object Sync = new();
  private Dictionary<string, object>? Map;
  private bool IsTaken_;

  public bool TryGetValue(string key, out object? value)
  {
    lock (Sync)
    {
      if (Map is not null)
        return Map.TryGetValue(key, out value);

      value = null;
      return false;
    }
  }

  public bool Set(string key, object? value)
  {
    lock (Sync)
    {
      // A null value removes the key instead of being stored, so the map never holds null values.
      if (value is null)
        Map?.Remove(key);
      else
        (Map ?? (Map = new Dictionary<string, object>(StringComparer.Ordinal)))[key] = value;

      return IsTaken_;
    }
  }

  public KeyValuePair<string, object?>[] Snapshot()
  {
    lock (Sync)
      return SnapshotEntriesUnlocked();
  }

  public KeyValuePair<string, object?>[] TakeForWrite()
  {
    lock (Sync)
    {
      IsTaken_ = true;
      return SnapshotEntriesUnlocked();
    }
  }

  /// <summary>
  /// The caller must already hold Sync; the returned array is a fresh copy that can be enumerated
  /// after the lock is released.
  /// </summary>
  private KeyValuePair<string, object?>[] SnapshotEntriesUnlocked()
  {
    if (Map is null || Map.Count == 0)
      return Array.Empty<KeyValuePair<string, object?>>();

    KeyValuePair<string, object?>[] values = new KeyValuePair<string, object?>[Map.Count];
    int i = 0;
    foreach (KeyValuePair<string, object> item in Map)
      values[i++] = item;

    return values;
  }

  public bool IsTaken
  {
    get
    {
      lock (Sync)
        return IsTaken_;
    }
  }

  public string[] Keys
  {
    get
    {
      lock (Sync)
      {
        if (Map is null)
          return Array.Empty<string>();

        string[] keys = new string[Map.Count];
        Map.Keys.CopyTo(keys, 0);
        return keys;
      }
    }
  }

  public int Count
  {
    get
    {
      lock (Sync)
        return Map?.Count ?? 0;
    }
  }
}
