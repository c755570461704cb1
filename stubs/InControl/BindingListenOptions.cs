// Stand-in for InControl's binding listen options: the callbacks that listening for a new binding reports to.
using System;

namespace InControl
{
	public class BindingListenOptions
	{
		/// <summary>Called with each binding found; returning false ignores it (listening goes on unless stopped).</summary>
		public Func<PlayerAction, BindingSource, bool> OnBindingFound;
		public Action<PlayerAction, BindingSource> OnBindingAdded;
		public Action<PlayerAction> OnBindingEnded;
	}
}
