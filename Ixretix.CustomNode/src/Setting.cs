/*
 * Serializable node setting holding a SettingType, slots for a string, a nullable int, a nullable
 * bool and a list, and a Hidden flag.
 */
using System;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
	[Serializable]
	public class Setting
	{
		public SettingType Type { get; set; }
		public string StringValue { get; set; }
		public int? IntValue { get; set; }
		public bool? BooleanValue { get; set; }
		public List<string> ListValue { get; set; }
		public bool Hidden { get; set; }
    }
}
