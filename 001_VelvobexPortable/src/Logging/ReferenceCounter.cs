/*
 * Tracks objects passed to Register through weak references, keyed by their short runtime type
 * name, so reports can show how many of each type are still alive. Nothing is recorded unless
 * RecordingRam is set. Stats gives a quick per-type count. VerboseStats forces a collection,
 * describes surviving objects of selected types and then empties the list, so later reports start
 * fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Logging
{
  /// <summary>
  /// Counts for one type name: entries registered, and how many were still alive when counted.
  /// </summary>
  public class TypeStats
  {
    public int Total { get; set; }
    public int Alive { get; set; }
  }

  public static class ReferenceCounter
  {
    public static bool RecordingRam { get; set; }

    /// <summary>
    /// Weak references keep the counter itself from holding objects alive.
    /// </summary>
    private static readonly List<Tuple<WeakReference, string>> _weakReferences = new List<Tuple<WeakReference, string>>();
    private static PropertyInfo _bindingContextProp;

    public static string Stats()
    {
      if (!RecordingRam) return "RAM telemetry not enabled";

      try
      {
        Dictionary<String, TypeStats> referenceStats = new Dictionary<String, TypeStats>();
        int alive = 0;

        for (int i = _weakReferences.Count - 1; i >= 0; i--)
        {
          Tuple<WeakReference, string> entry = _weakReferences[i];
          string typeName = entry.Item2;
          TypeStats typeStats;
          if (!referenceStats.TryGetValue(typeName, out typeStats))
          {
            typeStats = new TypeStats();
            referenceStats.Add(typeName, typeStats);
          }
          typeStats.Total++;
          // No collection is forced here, so unreachable objects not yet collected still count as
          // alive.
          if (entry.Item1.IsAlive)
          {
            typeStats.Alive++;
            alive++;
          }
        }
        string typeStatsString = string.Join(", ", referenceStats.Select(kv => $"{kv.Key}: {kv.Value.Alive} out of {kv.Value.Total}"));

        return $"Total: {alive} out of {_weakReferences.Count} alive. " + typeStatsString;
      }
      catch (Exception ex)
      {
        return "Error recording stats: " + ex;
      }
    }

    public static string VerboseStats()
    {
      bool wasRecording = RecordingRam;
      // Pausing recording stops Register from adding entries while the list is walked and cleared.
      RecordingRam = false;
      // After a collection, IsAlive reflects only objects that something still references.
      GC.Collect();
      Dictionary<String, TypeStats> referenceStats = new Dictionary<String, TypeStats>();

      StringBuilder stats = new StringBuilder();

      int limit = _weakReferences.Count;
      for (int i = 0; i < limit; i++)
      {
        var entry = _weakReferences[i];
        if (entry == null) continue;
        try
        {
          TypeStats typeStats;
          if (!referenceStats.TryGetValue(entry.Item2, out typeStats))
          {
            typeStats = new TypeStats();
            referenceStats.Add(entry.Item2, typeStats);
          }
          typeStats.Total++;

          if (!entry.Item1.IsAlive) continue;
          typeStats.Alive++;

          // Only these type names get a detail line. For example, three registered Entity objects
          // with one alive give "Entity: 1 alive out of 3" and one description, each line followed
          // by a | separator.
          switch (entry.Item2)
          {
            case "Entity":
              stats.AppendLine(DescribeEntity(entry.Item1.Target)).Append("|");
              break;
            case "ClrObject":
              stats.Append("ClrObject ").AppendLine(((ClrObject)entry.Item1.Target).ToString()).Append("|");
              break;
            case "MobContentControl":
            case "NumericEntry":
            case "ExtendedEntry":
            case "ListPicker":
            case "ListPickerDialog":
              stats.Append(entry.Item2).Append(": ").AppendLine(GetBindingContext(entry.Item1.Target)).Append("|");
              break;
          }
        }
        catch (Exception ex)
        {
          // A failure on one object is written into the report, and the loop goes on.
          stats.AppendLine("Error " + entry.Item2 + ": " + ex.Message).Append("|");
        }
      }
      string typeStatsString = string.Join("|", referenceStats.Where(s => s.Value!=null).Select(s => s.Key + ": " + s.Value.Alive + " alive out of " + s.Value.Total));
      // Entries are dropped, so the next report covers only objects registered after this call.
      _weakReferences.Clear();
      RecordingRam = wasRecording;
      return $"Verbose.\nObject Type Stats.\n{typeStatsString}\n{stats.ToString()}";
    }

    private static string DescribeEntity(object obj)
    {
      Entity entity = (Entity)obj;
      object id = entity["Id"];
      // An entity with no table name and no Id is reported by its property names instead.
      if (String.IsNullOrEmpty(entity.TableName) && id == null)
      {
        string[] props = entity.GetProperties().ToArray();
        return $"Entity empty: {props.Length} props - {string.Join(", ", props)}";
      }
      return $"Entity Table:{entity.TableName}. Id:{id}. ";
    }

    private static string GetBindingContext(object bindableObject)
    {
      if (bindableObject == null) return "NULL";
      // Looked up once, from the first object's type, and reused for later objects. Single throws
      // if that type lacks exactly one such public property, and VerboseStats reports that as an
      // error.
      if (_bindingContextProp == null)
      {
        _bindingContextProp = bindableObject.GetType().GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public).ToArray()
            .Single(p => p.Name == "BindingContext");
      }
      object context = _bindingContextProp.GetValue(bindableObject, null);
      if (context == null) return "NULL";
      // Matched by type name, so an Entity context is described the same way as a registered
      // entity.
      if (context.GetType().Name == "Entity")
      {
        context = DescribeEntity(context);
      }
      return context.ToString();
    }


    public static void Register(object reference)
    {
      if (!RecordingRam) return;
      // The type name is stored at registration, so it is still known after the object is
      // collected.
      _weakReferences.Add(new Tuple<WeakReference, string>(new WeakReference(reference), reference.GetType().Name));
    }
  }
}
