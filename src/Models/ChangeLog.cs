/*
 * Groups changes under a version string, and a change log holds those groups in a list that starts
 * empty.
 */
using System.Collections.Generic;

namespace SlabImporter.Models;

public class VersionChanges
{
    public string Version;
    public List<Change> Changes = new List<Change>();
}

public class ChangeLog
{
    public List<VersionChanges> VersionChanges;

    public ChangeLog()
    {
        VersionChanges = new List<VersionChanges>();
    }
}
