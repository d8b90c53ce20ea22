using System;
using System.Collections.Generic;

namespace Lorvevex.Replicator.Utilities.Html
	{
	/// <summary>
	/// A parsed HTML tag: its name, its attribute map, and whether an opening tag closes itself.
	/// </summary>
	internal class HtmlTag
		{

		public String Name { get; set; }

		public Dictionary<String, String> Attributes { get; set; }

		/// <summary>
		/// This is only relevant to opening tags, if this is true the tag is immediatly closed.
		/// This is pefrectly valid: <img name="blah" src=logo.gif />
		/// </summary>
		public Boolean TrailingSlash { get; set; }
		}
	}
