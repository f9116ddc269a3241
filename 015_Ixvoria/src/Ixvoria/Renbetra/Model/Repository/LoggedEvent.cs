/*
 * A logged event record: time, application, numeric level, number and version, user and event
 * data, plus the id, agency and optional version of a related item.
 */
using System;

namespace Ixvoria.Renbetra.Model.Repository;

public class LoggedEvent
{
	public DateTime Logged { get; set; }
	public string Application { get; set; }
	public int Level { get; set; }
	public int Number { get; set; }
	public int Version { get; set; }
	public string Username { get; set; }
	public string EventData { get; set; }
	public Guid ItemId { get; set; }
	public string ItemAgencyId { get; set; }
	public long? ItemVersion { get; set; }
}
