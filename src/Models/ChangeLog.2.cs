using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Windows;

namespace SlabImporter.Models
{
    public class Change
    {
        public ChangeType Type;
        public string Description;
    }

	/// <summary>
	/// One release entry. Changes starts empty so entries can be added without a null check.
	/// </summary>
	public class VersionChanges
	{
		public string Version;
		public List<Change> Changes = new List<Change>();
	}
	
	public class ChangeLog
	{
		public List<VersionChanges> VersionChanges;
	
		/// <summary>
		/// Starts with an empty list so versions can be added straight away.
		/// </summary>
		public ChangeLog()
		{
			VersionChanges = new List<VersionChanges>();
		}
	}
}
