/*
 * Plain settings holder: a message, action label, callback and cancel flag.
 */
using System;

namespace Port
{
	public class OpCfgParams
	{
		public string message { get; set; }
		public string actionText { get; set; }
		public Action action { get; set; }
		public bool canCancel { get; set; }
	}
}
