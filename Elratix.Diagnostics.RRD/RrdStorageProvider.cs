using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Elratix.Diagnostics.RRD.Configuration;

namespace Elratix.Diagnostics.RRD
{
	/// <summary>
	/// Stores counter set samples in round-robin databases with the rrdtool command, as the databases and
	/// mappings configuration sections declare.
	/// </summary>
	public class RrdStorageProvider : StorageProvider
	{
		public const string DatabasesSectionName = "rrdDatabases";
		public const string MappingsSectionName = "rrdMappings";

		private DatabasesSection _databases;
		private RrdMappingsSection _mappings;
		// Database file of each stored counter set, by set name.
		private readonly Dictionary<string, string> _databaseFiles = new Dictionary<string, string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="RrdStorageProvider"/> class.
		/// </summary>
		/// <param name="name">The provider name.</param>
		public RrdStorageProvider(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Reads the databases and mappings sections from the application's configuration.
		/// </summary>
		public override void Initialize(NameValueCollection parameters)
		{
			_databases = (DatabasesSection)ConfigurationManager.GetSection(DatabasesSectionName) ?? new DatabasesSection();
			_mappings = (RrdMappingsSection)ConfigurationManager.GetSection(MappingsSectionName) ?? new RrdMappingsSection();
		}

		/// <summary>
		/// Finds the set's database and creates its file when it does not exist yet; a set without a mapping is
		/// not stored.
		/// </summary>
		protected override void OnSubscribe(ICounterSet set)
		{
			CounterSetMappingElement mapping = _mappings.CounterSets[set.Name];
			DatabaseElement database = mapping == null ? null : _databases.Databases[mapping.DatabaseName];
			if (database == null)
			{
				Log.WarnFormat("Counter set \"{0}\" is not mapped to a declared database, its samples are not stored.", set.Name);
				return;
			}

			string filePath = Path.Combine(_databases.DataPath, database.FilePath);
			if (!File.Exists(filePath))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
				var arguments = new List<string> { "create", filePath, "--step", ((int)database.Step.TotalSeconds).ToString(CultureInfo.InvariantCulture) };
				arguments.AddRange(database.DataSources.Cast<DataSourceElement>().Select(DataSourceDefinition));
				arguments.AddRange(database.Archives.Cast<ArchiveElement>().Select(archive => string.Format(CultureInfo.InvariantCulture,
					"RRA:{0}:{1}:{2}:{3}", archive.ConsolidationFunction.ToString().ToUpperInvariant(), archive.XFilesFactor, archive.Steps, archive.Rows)));
				RunTool(arguments);
			}
			_databaseFiles[set.Name] = filePath;
		}

		/// <summary>
		/// Writes the sample's values of the set's mapped counters with one update.
		/// </summary>
		protected override void OnCounterSetUpdate(object sender, CounterSetUpdateEventArg e)
		{
			string setName = ((ICounterSet)sender).Name;
			string filePath;
			if (!_databaseFiles.TryGetValue(setName, out filePath))
				return;

			var counters = _mappings.CounterSets[setName].Counters.Cast<CounterMappingElement>()
				.Where(counter => e.Sample.ContainsKey(counter.Name)).ToList();
			if (counters.Count == 0)
				return;

			RunTool(new List<string> {
				"update", filePath,
				"--template", string.Join(":", counters.Select(counter => counter.DataSourceName)),
				new DateTimeOffset(e.Sample.Time).ToUnixTimeSeconds() + ":" +
					string.Join(":", counters.Select(counter => e.Sample[counter.Name].ToString(CultureInfo.InvariantCulture)))
			});
		}

		private static string DataSourceDefinition(DataSourceElement dataSource)
		{
			string type = dataSource.DataType.ToString().ToUpperInvariant();
			if (dataSource.DataType == RrdDataType.Compute)
				return string.Format("DS:{0}:{1}:{2}", dataSource.Name, type, dataSource.RpnExpression);

			// "U" stands for a bound that is not set.
			return string.Format(CultureInfo.InvariantCulture, "DS:{0}:{1}:{2}:{3}:{4}", dataSource.Name, type,
				(int)dataSource.Heartbeat.TotalSeconds,
				dataSource.Minimum.HasValue ? dataSource.Minimum.Value.ToString(CultureInfo.InvariantCulture) : "U",
				dataSource.Maximum.HasValue ? dataSource.Maximum.Value.ToString(CultureInfo.InvariantCulture) : "U");
		}

		/// <summary>
		/// Runs rrdtool from the binaries path, or from the PATH when it is not set.
		/// </summary>
		/// <exception cref="RrdException">rrdtool ended with a non-zero exit code.</exception>
		private void RunTool(IEnumerable<string> arguments)
		{
			var info = new ProcessStartInfo
			{
				FileName = string.IsNullOrEmpty(_databases.BinPath) ? "rrdtool" : Path.Combine(_databases.BinPath, "rrdtool"),
				Arguments = string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")),
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true
			};
			using (Process tool = Process.Start(info))
			{
				string error = tool.StandardError.ReadToEnd();
				tool.WaitForExit();
				if (tool.ExitCode != 0)
					throw new RrdException(string.Format("rrdtool {0} failed: {1}", info.Arguments, error.Trim()));
			}
		}
	}
}
