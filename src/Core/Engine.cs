/*
 * Shared state for the partial Engine: the database handed to Start, one lock guarding jobs and
 * rules, the latest snapshot and winget status, and the events the window redraws and notifies
 * from.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

#nullable enable

namespace Evergreen.Core
{

	public static partial class Engine
	{
		static Db? _db;
		private static readonly object Gate = new object();
		private static readonly List<Job> _jobs = new List<Job>();
		static List<Rule> _rules = new List<Rule>();
		/// <summary>
		/// The 15-second timeout bounds each HEAD request in the size look-up.
		/// </summary>
		static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
		public static WingetStatus Status { get; private set; } = new WingetStatus { Ok = true };
		public static Snapshot Snap { get; private set; } = new Snapshot();
		public static string CheckError { get; private set; } = "";

		/// <summary>Everything the window should redraw: rules, list, jobs.</summary>
		public static event Action<Change>? Changed;

		public static event Action<Notice>? Notify;
	}
}
