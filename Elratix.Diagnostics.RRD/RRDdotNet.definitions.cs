using System;
using System.Configuration;
using System.Runtime.Serialization;
using Elratix.Diagnostics.RRD;
using Elratix.Diagnostics;
using Elratix.Diagnostics.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace Elratix.Diagnostics.RRD
{
	/// <summary>
	/// Describes uniform RRD exception type.
	/// </summary>
	public class RrdException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RrdException"/> class.
		/// </summary>
		public RrdException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RrdException"/> class with specified error message. 
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public RrdException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RrdException"/> class with specified error message and inner exception.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the <paramref name="innerException"/>
		/// parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public RrdException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RrdException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
		protected RrdException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

namespace Elratix.Diagnostics.RRD.Configuration
{
	/// <summary>
	/// Describes database configuration settings..
	/// </summary>
	public class DatabaseElement : NamedConfigElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseElement"/> class.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public DatabaseElement()
		{
			// Both collections are created up front, so the getters never return null for an
			// element built in code. A deserialized element receives the collections read from
			// configuration instead.
			DataSources = new DataSourceElementCollection();
			Archives = new ArchiveElementCollection();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseElement"/> class.
		/// </summary>
		/// <param name="name">The database name.</param>
		/// <param name="step">Database time step value.</param>
		public DatabaseElement(string name, TimeSpan step)
			: this(name, string.Format("{0}.rrd", name), step)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseElement"/> class.
		/// </summary>
		/// <param name="name">The database name.</param>
		/// <param name="filePath">The database physical path (either absolute or relative to RRD-related directory).</param>
		/// <param name="step">Database time step value.</param>
		public DatabaseElement(string name, string filePath, TimeSpan step)
			: this()
		{
			// Chaining to the parameterless constructor first means the data source and archive
			// collections already exist when these values are set.
			Name = name;
			FilePath = filePath;
			Step = step;
		}

		/// <summary>
		/// Gets or sets the database filesystem path.
		/// </summary>
		/// <value>The path to database file.</value>
		[ConfigurationProperty("filePath")]
		public string FilePath
		{
			get { return (string)this["filePath"]; }
			set { this["filePath"] = value; }
		}

		/// <summary>
		/// Gets or sets database time step.
		/// </summary>
		/// <value>Database time step value.</value>
		[ConfigurationProperty("step", IsRequired = true)]
		public TimeSpan Step
		{
			// The cast is unboxing, so the stored value must be a TimeSpan. A value stored under
			// "step" as any other type fails here with an InvalidCastException.
			get { return (TimeSpan)this["step"]; }
			set { this["step"] = value; }
		}

		/// <summary>
		/// Gets or sets the collection of database data sources.
		/// </summary>
		/// <value> The data sources.</value>
		[ConfigurationProperty("dataSources", IsRequired = true)]
		public DataSourceElementCollection DataSources
		{
			get { return (DataSourceElementCollection)this["dataSources"]; }
			protected set { this["dataSources"] = value; }
		}

		/// <summary>
		/// Gets or sets the collection of database archives.
		/// </summary>
		/// <value>The archives.</value>
		[ConfigurationProperty("archives", IsRequired = true)]
		public ArchiveElementCollection Archives
		{
			get { return (ArchiveElementCollection)this["archives"]; }
			protected set { this["archives"] = value; }
		}

		/// <summary>
		/// Throws <see cref="System.Configuration.ConfigurationErrorsException"/> if configuration section doesn't contain either data sources 
		/// or archives collection.
		/// </summary>
		protected override void PostDeserialize()
		{
			// Runs after the element has been read from configuration, so an element built in code
			// and never deserialized is not checked. Data sources are checked before archives, so
			// when both are empty the error names only the data sources.
			if (DataSources.Count == 0)
			{
				// An empty data source collection makes loading fail, so every database declares
				// at least one data source.
				throw new System.Configuration.ConfigurationErrorsException(
						"At least one datasource element should be declared."
				);
			}

			// The same rule holds for archives. A database with data sources but no archives is
			// also rejected at load time.
			if (Archives.Count == 0)
			{
				throw new System.Configuration.ConfigurationErrorsException(
						"At least one archive element should be declared."
				);
			}
		}
	}

	/// <summary>
	/// Describes databases collection, which is configuration section.
	/// </summary>
	public class DatabaseElementCollection : ConfigElementCollection<DatabaseElement>
	{
	}

	/// <summary>
	/// Describes CounterSet settings mapping from configuration section.
	/// </summary>
	public class CounterSetMappingElement : NamedConfigElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:CounterSetMappingElement"/> class.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public CounterSetMappingElement()
		{
			// The counter collection is created here so that Add can be called on a new mapping
			// without a null check.
			Counters = new DataSourceMappingElementCollection();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:CounterSetMappingElement"/> class.
		/// </summary>
		/// <param name="name">The CounterSet (database) name.</param>
		/// <param name="dbName">The counter set target database name.</param>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public CounterSetMappingElement(string name, string dbName)
			: base(name)
		{
			// The mapping is keyed by its own name, and this value names the database it writes
			// to. Nothing here checks that a database with that name exists.
			DatabaseName = dbName;
			Counters = new DataSourceMappingElementCollection();
		}

		/// <summary>
		/// Gets or sets the target database name.
		/// </summary>
		/// <value>Target database name as declared in configuration.</value>
		[ConfigurationProperty("databaseName", IsRequired = true)]
		public string DatabaseName
		{
			get { return (string)this["databaseName"]; }
			set { this["databaseName"] = value; }
		}

		/// <summary>
		/// Gets or sets the counter set target database counter to counter transformation collection.
		/// </summary>
		/// <value> The counters transformation settings collection.</value>
		[ConfigurationProperty("counters")]
		public DataSourceMappingElementCollection Counters
		{
			get { return (DataSourceMappingElementCollection)this["counters"]; }
			protected set { this["counters"] = value; }
		}
	}

	/// <summary>
	/// Describes collection of CounterSet settings mapping from configuration section.
	/// </summary>
	public class CounterSetMappingElementCollection : ConfigElementCollection<CounterSetMappingElement>
	{
		/// <summary>
		/// Adds new CounterSet settings mapping to databases collection.
		/// </summary>
		/// <param name="name">The CounterSet (database) name.</param>
		/// <param name="dbName">The CounterSet database name.</param>
		public void Add(string name, string dbName)
		{
			// The second argument becomes the target database name of the new mapping.
			base.Add(new CounterSetMappingElement(name, dbName));
		}
	}

	/// <summary>
	/// Describes database settings group configuration section.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
	public class DatabasesSection : System.Configuration.ConfigurationSection
	{
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		public DatabasesSection()
		{
			// Databases sit directly under the section element because the property is the default
			// collection with an empty key. This constructor gives the collection a starting value
			// before anything is read.
			Databases = new DatabaseElementCollection();
		}

		/// <summary>
		/// Gets or sets the RRD binaries path.
		/// </summary>
		/// <value>The RRD binaries path.</value>
		[ConfigurationProperty("binPath")]
		public string BinPath
		{
			get { return (string)this["binPath"]; }
			set { this["binPath"] = value; }
		}

		/// <summary>
		/// Gets or sets the RRD database files path.
		/// </summary>
		/// <value>The RRD database files path.</value>
		[ConfigurationProperty("dataPath")]
		public string DataPath
		{
			get { return (string)this["dataPath"]; }
			set { this["dataPath"] = value; }
		}

		/// <summary>
		/// Gets or sets the RRD databases collection.
		/// </summary>
		/// <value> The RRD databases collection.</value>
		[ConfigurationProperty("", IsDefaultCollection = true)]
		[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
		public DatabaseElementCollection Databases
		{
			// The empty key matches the default collection declared above. The getter and setter
			// must use the same key as the attribute.
			get { return (DatabaseElementCollection)this[""]; }

			protected set { this[""] = value; }
		}
	}

	/// <summary>
	/// Describes database data source configuration element.
	/// </summary>
	public class DataSourceElement : NamedConfigElement
	{
		/// <summary>
		/// Used when reading configuration. All values come from the attributes.
		/// </summary>
		public DataSourceElement()
		{
		}

		/// <summary>
		/// Minimum and Maximum are not set here, so they keep whatever the configuration system
		/// holds for "min" and "max".
		/// </summary>
		public DataSourceElement(string name, RrdDataType dataType, TimeSpan heartbeat)
		{
			Name = name;
			DataType = dataType;
			Heartbeat = heartbeat;
		}

		/// <summary>
		/// Use this overload when the data source has known bounds on its accepted values.
		/// </summary>
		public DataSourceElement(string name, RrdDataType dataType, TimeSpan heartbeat, double minimum, double maximum)
		{
			Name = name;
			DataType = dataType;
			Heartbeat = heartbeat;
			Minimum = minimum;
			Maximum = maximum;
		}

		/// <summary>
		/// Gets or sets the data source type.
		/// </summary>
		/// <value>The data source type.</value>
		[ConfigurationProperty("dataType", IsRequired = true)]
		public RrdDataType DataType
		{
			// The cast requires the stored value to be an RrdDataType. Because the attribute is
			// required, a data source without "dataType" fails to load.
			get { return (RrdDataType)this["dataType"]; }
			set { this["dataType"] = value; }
		}

		/// <summary>
		/// Gets or sets the RPN expression to be computed and stored as data source value.
		/// </summary>
		/// <value>The RPN expression.</value>
		[ConfigurationProperty("rpnExpression")]
		public string RpnExpression
		{
			get { return (string)this["rpnExpression"]; }
			set { this["rpnExpression"] = value; }
		}

		/// <summary>
		/// Gets or sets the heartbeat.
		/// </summary>
		/// <value>Data source entity heartbeat value.</value>
		[ConfigurationProperty("heartbeat", DefaultValue = "00:00:00")]
		public TimeSpan Heartbeat
		{
			// Heartbeat is optional, unlike Step on the database, so it can be left undeclared.
			get { return (TimeSpan)this["heartbeat"]; }
			set { this["heartbeat"] = value; }
		}

		/// <summary>
		/// Gets or sets the minimum.
		/// </summary>
		/// <value>The minimum.</value>
		[ConfigurationProperty("min")]
		public double? Minimum
		{
			// The value is read as a nullable double, so a missing bound can be told apart from a
			// bound of zero.
			get { return (double?)this["min"]; }
			set { this["min"] = value; }
		}

		/// <summary>
		/// Gets or sets the maximum.
		/// </summary>
		/// <value>The maximum.</value>
		[ConfigurationProperty("max")]
		public double? Maximum
		{
			get { return (double?)this["max"]; }
			set { this["max"] = value; }
		}
	}

	/// <summary>
	/// Describes database data sources configuration collection.
	/// </summary>
	public class DataSourceElementCollection : ConfigElementCollection<DataSourceElement>
	{
	}

	/// <summary>
	/// Describes database data source to counter mapping element.
	/// </summary>
	public class CounterMappingElement : NamedConfigElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:CounterMappingElement"/> class.
		/// </summary>
		public CounterMappingElement()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:CounterMappingElement"/> class.
		/// </summary>
		/// <param name="name">The counter name.</param>
		/// <param name="dataSourceName">Name of the database data source.</param>
		public CounterMappingElement(string name, string dataSourceName)
			: base(name)
		{
			// The element name identifies the counter, and this value names the database data
			// source it feeds.
			DataSourceName = dataSourceName;
		}

		/// <summary>
		/// Gets or sets the name of the database data source.
		/// </summary>
		/// <value>The name of database data source.</value>
		[ConfigurationProperty("dataSourceName", IsRequired = true)]
		public string DataSourceName
		{
			get { return (string)this["dataSourceName"]; }
			set { this["dataSourceName"] = value; }
		}
	}

	/// <summary>
	/// Describes database data source to counter mapping collection.
	/// </summary>
	public class DataSourceMappingElementCollection : ConfigElementCollection<CounterMappingElement>
	{
		/// <summary>
		/// Adds new counter to data source collection.
		/// </summary>
		/// <param name="name">The counter name.</param>
		/// <param name="dataSourceName">Name of the database data source.</param>
		public void Add(string name, string dataSourceName)
		{
			// The first argument is the counter name and the second is the data source it maps to.
			base.Add(new CounterMappingElement(name, dataSourceName));
		}
	}

	/// <summary>
	/// Describes counter settings group configuration section.
	/// </summary>
	public class RrdMappingsSection : System.Configuration.ConfigurationSection
	{
		public RrdMappingsSection()
		{
			// Counter set mappings sit directly under the section element, the same way databases
			// do in DatabasesSection.
			CounterSets = new CounterSetMappingElementCollection();
		}

		/// <summary>
		/// Gets or sets the CounterSet mappings collection.
		/// </summary>
		/// <value> The CounterSets mapping collection.</value>
		[ConfigurationProperty("", IsDefaultCollection = true)]
		[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
		public CounterSetMappingElementCollection CounterSets
		{
			// This uses the empty key of the default collection, which must match the attribute
			// above.
			get { return (CounterSetMappingElementCollection)this[""]; }

			protected set { this[""] = value; }
		}
	}
}
