using System.Configuration;
using Elratix.Diagnostics.Configuration;

namespace Elratix.Diagnostics.RRD
{
	/// <summary>
	/// Describes the rrdtool data source types.
	/// </summary>
	public enum RrdDataType
	{
		Gauge,
		Counter,
		Derive,
		Absolute,
		/// <summary>
		/// The value is computed from the other data sources by <see cref="Configuration.DataSourceElement.RpnExpression"/>.
		/// </summary>
		Compute
	}

	/// <summary>
	/// Describes the rrdtool consolidation functions of an archive.
	/// </summary>
	public enum RrdConsolidationFunction
	{
		Average,
		Min,
		Max,
		Last
	}
}

namespace Elratix.Diagnostics.RRD.Configuration
{
	/// <summary>
	/// Describes database round-robin archive configuration element.
	/// </summary>
	public class ArchiveElement : NamedConfigElement
	{
		/// <summary>
		/// Gets or sets the function that consolidates the primary data points into one row.
		/// </summary>
		/// <value>The consolidation function.</value>
		[ConfigurationProperty("consolidationFunction", IsRequired = true)]
		public RrdConsolidationFunction ConsolidationFunction
		{
			get { return (RrdConsolidationFunction)this["consolidationFunction"]; }
			set { this["consolidationFunction"] = value; }
		}

		/// <summary>
		/// Gets or sets the xfiles factor: the share of unknown primary data points that still gives a known row.
		/// </summary>
		/// <value>The xfiles factor, from 0 to 1.</value>
		[ConfigurationProperty("xFilesFactor", DefaultValue = 0.5)]
		public double XFilesFactor
		{
			get { return (double)this["xFilesFactor"]; }
			set { this["xFilesFactor"] = value; }
		}

		/// <summary>
		/// Gets or sets the number of primary data points consolidated into one row.
		/// </summary>
		/// <value>The steps per row.</value>
		[ConfigurationProperty("steps", IsRequired = true)]
		public int Steps
		{
			get { return (int)this["steps"]; }
			set { this["steps"] = value; }
		}

		/// <summary>
		/// Gets or sets the number of rows the archive keeps.
		/// </summary>
		/// <value>The rows.</value>
		[ConfigurationProperty("rows", IsRequired = true)]
		public int Rows
		{
			get { return (int)this["rows"]; }
			set { this["rows"] = value; }
		}
	}

	/// <summary>
	/// Describes database archives configuration collection.
	/// </summary>
	public class ArchiveElementCollection : ConfigElementCollection<ArchiveElement>
	{
	}
}
