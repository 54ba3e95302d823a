/*
 * The host UI's list of buttons: up to number labels, and which one was pressed last. The
 * interlock list keeps one entry selected, as a mode chooser does.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIButtonList
	{
		public readonly List<string> labels = new List<string>();
		public int pressed = -1;
		protected readonly ICPLLCOwner owner;
		protected readonly string coverType;
		protected readonly int width;
		protected readonly string item;
		protected readonly int number;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int width, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.width = width;
			this.item = item;
			this.number = number;
		}

		public void setItems(List<string> labels)
		{
			this.labels.Clear();
			this.labels.AddRange(labels.Take(number));
		}

		public virtual void press(int index)
		{
			pressed = index >= 0 && index < labels.Count ? index : -1;
		}
	}

	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int width, string item, int number)
			: base(owner, coverType, width, item, number)
		{
		}

		public string Current
		{
			get { return (pressed >= 0 ? labels[pressed] : null); }
		}

		// Selects the entry with that label; an unknown mode leaves the selection.
		public void setMode(string mode)
		{
			int i = labels.IndexOf(mode);
			if (i >= 0)
				pressed = i;
		}
	}
}
