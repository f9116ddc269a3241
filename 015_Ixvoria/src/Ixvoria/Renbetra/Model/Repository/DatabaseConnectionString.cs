/*
 * Plain holder that pairs a name with a connection string and its provider name.
 */
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

public class DatabaseConnectionString
{
	public string Name { get; set; }
	public string ConnectionString { get; set; }
	public string ProviderName { get; set; }
}
