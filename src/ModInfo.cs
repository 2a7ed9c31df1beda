/*
 * Plain data holders that the mod and plugin code fills in and reads: a plugin's file, place and
 * on or off state, a mod's folder, description and file list, and the exception whose message says
 * why a mod action was refused or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace JalsaNex
{
	public sealed class PluginInfo
	{
		public bool Enabled;
		public string FileName = "";
		public string Path = "";
		public string Version = "";
		public string Note = "";
	}

	public sealed class ModInfo
	{
		public bool Enabled;
		public string Id = "";
		public string Folder = "";
		public string Name = "";
		public string Author = "";
		public string Version = "";
		public string Description = "";
		public List<string> Files = new List<string>();
	}

	public sealed class ModException : Exception
	{
		public ModException(string message) : base(message)
		{
		}
	}
}
