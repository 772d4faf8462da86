/*
 * Maps GUID strings to numeric ids read from a _persistentID.json file belonging to the
 * PartialData plugin. The file is loaded lazily, at most once, under a lock on the first non-blank
 * TryResolve. A failed or empty load is never retried. The folder comes from the plugin's
 * PartialDataManager.PartialDataPath via reflection, or else from the first such file found under
 * the plugin directory. The file may be a JSON array of objects or a JSON object map, and a regex
 * scan takes over if JSON parsing throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace AldeTor;

internal static class MTFOPartialDataIdResolver
{
	private const string PartialDataPluginGuid = "MTFO.Extension.PartialBlocks";
	private const string IdFileName = "_persistentID.json";

	/// <summary>
	/// Guards both _guidToId and _loadAttempted.
	/// </summary>
	private static readonly object Sync = new();
	private static Dictionary<string, uint>? _guidToId;
	/// <summary>
	/// Set before the load runs, so an exception or a missing file still marks the attempt and
	/// _guidToId stays null.
	/// </summary>
	private static bool _loadAttempted;

	/// <summary>
	/// Blank input returns false without triggering a load. The GUID is trimmed, and matching
	/// ignores case through the dictionary's comparer.
	/// </summary>
	internal static bool TryResolve(string guid, out uint id)
	{
		id = 0;

		if (string.IsNullOrWhiteSpace(guid))
			return false;

		EnsureLoaded();

		lock (Sync)
		{
			return _guidToId != null && _guidToId.TryGetValue(guid.Trim(), out id);
		}
	}

	private static void EnsureLoaded()
	{
		lock (Sync)
		{
			if (_loadAttempted)
				return;

			_loadAttempted = true;

			try
			{
				string? partialDataPath = TryGetPartialDataPathFromPlugin();
				if (string.IsNullOrWhiteSpace(partialDataPath))
					return;

				string idPath = Path.Combine(partialDataPath, IdFileName);
				if (!File.Exists(idPath))
					return;

				Dictionary<string, uint> parsed = ReadPersistentIdFile(idPath);
				if (parsed.Count > 0)
					_guidToId = parsed;
			}
			catch (Exception e)
			{
				MELDARIARuntime.LogThrottled($"MTFO PartialData persistentID resolver failed: {e.Message}");
			}
		}
	}

	/// <summary>
	/// Looks for a type named exactly PartialDataManager with a public static PartialDataPath. A
	/// missing plugin, a missing member, an empty value or any exception falls back to scanning the
	/// file system.
	/// </summary>
	private static string? TryGetPartialDataPathFromPlugin()
	{
		try
		{
			if (IL2CPPChainloader.Instance.Plugins.TryGetValue(PartialDataPluginGuid, out PluginInfo pluginInfo))
			{
				Assembly? assembly = pluginInfo?.Instance?.GetType()?.Assembly;
				if (assembly != null)
				{
					Type? managerType = assembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, "PartialDataManager", StringComparison.Ordinal));
					object? value = managerType?.GetProperty("PartialDataPath", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
					if (value is string path && !string.IsNullOrWhiteSpace(path))
						return path;
				}
			}
		}
		catch
		{
			// Fall through to file-system discovery.
		}

		return DiscoverPartialDataPathFromFileSystem();
	}

	/// <summary>
	/// Returns the folder of the first match found anywhere under the plugin path, or an empty
	/// string, which EnsureLoaded treats as no path.
	/// </summary>
	private static string DiscoverPartialDataPathFromFileSystem()
	{
		try
		{
			foreach (string idPath in Directory.EnumerateFiles(Paths.PluginPath, IdFileName, SearchOption.AllDirectories))
			{
				string? dir = Path.GetDirectoryName(idPath);
				if (!string.IsNullOrWhiteSpace(dir))
					return dir;
			}
		}
		catch
		{
			// No readable PartialData directory.
		}

		return string.Empty;
	}

	/// <summary>
	/// The file read sits outside the try, so read errors propagate to EnsureLoaded's catch. Any
	/// other root kind yields an empty result, and later duplicates overwrite earlier ones.
	/// </summary>
	private static Dictionary<string, uint> ReadPersistentIdFile(string idFilePath)
	{
		Dictionary<string, uint> result = new(StringComparer.OrdinalIgnoreCase);
		string json = File.ReadAllText(idFilePath);

		try
		{
			using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true
			});

			if (document.RootElement.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement entry in document.RootElement.EnumerateArray())
				{
					if (TryReadGuidEntry(entry, out string guid, out uint id))
						result[guid] = id;
				}

				return result;
			}

			if (document.RootElement.ValueKind == JsonValueKind.Object)
			{
				foreach (JsonProperty property in document.RootElement.EnumerateObject())
				{
					if (TryReadUIntElement(property.Value, out uint id) && !string.IsNullOrWhiteSpace(property.Name))
						result[property.Name.Trim()] = id;
				}
			}
		}
		catch
		{
			// Regex fallback for files that fail JSON parsing.
			foreach (Match match in Regex.Matches(json, "\\{[^{}]*\\\"GUID\\\"\\s*:\\s*\\\"(?<guid>(?:\\\\.|[^\\\"])*)\\\"[^{}]*\\\"ID\\\"\\s*:\\s*(?<id>\\d+)[^{}]*\\}", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant))
			{
				// The regex only matches flat objects in which GUID comes before ID. IDs larger
				// than uint's range fail TryParse and are skipped.
				string guid = MELDARIAJsonConfig.UnescapeJsonStringForRuntime(match.Groups["guid"].Value).Trim();
				if (!string.IsNullOrWhiteSpace(guid) && uint.TryParse(match.Groups["id"].Value, out uint id))
					result[guid] = id;
			}
		}

		return result;
	}

	/// <summary>
	/// The last matching key wins for each field. A zero id is rejected here, while the object-map
	/// form accepts 0. A non-string GUID value uses its raw JSON text. For example,
	/// {"GUID":"abc","ID":"12"} yields ("abc", 12).
	/// </summary>
	private static bool TryReadGuidEntry(JsonElement entry, out string guid, out uint id)
	{
		guid = string.Empty;
		id = 0;

		if (entry.ValueKind != JsonValueKind.Object)
			return false;

		foreach (JsonProperty property in entry.EnumerateObject())
		{
			if (string.Equals(property.Name, "GUID", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(property.Name, "Guid", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(property.Name, "persistentID", StringComparison.OrdinalIgnoreCase))
			{
				guid = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()?.Trim() ?? string.Empty : property.Value.ToString().Trim();
			}
			else if (string.Equals(property.Name, "ID", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(property.Name, "Id", StringComparison.OrdinalIgnoreCase))
			{
				TryReadUIntElement(property.Value, out id);
			}
		}

		return !string.IsNullOrWhiteSpace(guid) && id != 0;
	}

	/// <summary>
	/// Accepts a JSON number or string holding a valid uint, such as 12 or "12". Values like -1 or
	/// 1.5 fail and leave id at 0.
	/// </summary>
	private static bool TryReadUIntElement(JsonElement element, out uint id)
	{
		id = 0;
		if (element.ValueKind == JsonValueKind.Number && element.TryGetUInt32(out uint number))
		{
			id = number;
			return true;
		}

		return element.ValueKind == JsonValueKind.String && uint.TryParse(element.GetString(), out id);
	}
}
