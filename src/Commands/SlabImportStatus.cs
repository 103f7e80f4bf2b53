/*
 * Records one slab's import outcome: the slab, a success flag and an error message, all fixed once
 * by the constructor.
 */
using SlabImporter.DAL;
using SlabImporter.Models;

namespace SlabImporter.Commands
{
    public class SlabImportStatus
    {
        public readonly bool Success;
        public readonly string Error;
        public readonly DiskSlab Slab;

        /// <summary>
        /// The error defaults to empty, and nothing here checks that it agrees with the success
        /// flag.
        /// </summary>
        public SlabImportStatus(DiskSlab slab, bool success, string error = "")
        {
            Slab = slab;
            Success = success;
            Error = error;
        }
    }
}
