/*
 * Groups slab view models under a settable title, keeping the caller's list instance rather than a
 * copy.
 */
using System.Collections.Generic;

namespace SlabImporter.ViewModels
{
	public class SlabGroupViewModel
	{
		public string                   Title {get;set;}
		public List<SlabViewModel>      Slabs {get; private set;}

		public SlabGroupViewModel(List<SlabViewModel> groupSlabs)
		{
			Slabs = groupSlabs;
		}
	}
}
