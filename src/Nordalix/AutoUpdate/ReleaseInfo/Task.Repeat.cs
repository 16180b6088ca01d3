/*
 * Holds one release task read from JSON by its DataMember names; Type parses the type text into an
 * enum.
 */
using System;
using System.Runtime.Serialization;

namespace Nordalix.AutoUpdate.ReleaseInfo
{
	[DataContract]
	public class Task
	{
		public enum TaskType
		{
			Feature,
			Bug
		}

		[DataMember(Name = "type")]
		public string TypeAsString { get; set; }

		public TaskType Type
		{
			get
			{
				// "bug" becomes "Bug" and parses to TaskType.Bug; empty, null or unknown text
				// throws.
				return (TaskType)Enum.Parse(
					typeof(TaskType),
					TypeAsString.Substring(0, 1).ToUpper() + TypeAsString.Substring(1));
			}
		}

		[DataMember(Name = "title")]
		public string Title { get; set; }

		[DataMember(Name = "category")]
		public string Category { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }
	}
}
