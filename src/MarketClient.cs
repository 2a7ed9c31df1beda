/*
 * Plain data types for the mod market: MarketMod describes one listing, LocalDownload is one of
 * the player's own archives that could install a mod, and MarketException carries a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace JalsaNex
{
    public sealed class MarketMod
    {
        public string Id = "";
        public string Name = "";
        public string Author = "";
        public string Version = "";
        public string Category = "";
        public string Summary = "";
        public string Description = "";
        public string Image = "";
        public string Page = "";
        public string Download = "";    // where the file comes from
        public string Sha256 = "";
        public long Size;
        /// <summary>
        /// Starts empty rather than null, so the list can be read without a null check.
        /// </summary>
        public List<string> Conflicts = new List<string>();
        public string RequiresSeltavo = "";
        // Set when the file was picked out of the player's own Nexus downloads.
        public int NexusMod;
        public string NexusFile = "";
        /// <summary>
        /// True only when both the mod number is positive and the file name is non-empty; a
        /// NexusMod of 0 means the file did not come from the player's downloads.
        /// </summary>
        public bool FromDownloads { get { return NexusMod > 0 && NexusFile.Length > 0; } }
        /// <summary>
        /// Depends only on Download being non-empty. The string fields start as "", so an unset
        /// field counts as absent.
        /// </summary>
        public bool CanInstall { get { return Download.Length > 0; } }
    }

    // One of the player's own archives that could install this mod.
    public sealed class LocalDownload
    {
        public string Path = "";
        public string Version = "";
        public long Size;
        public DateTime Time;
    }

    public sealed class MarketException : Exception
    {
        public MarketException(string message) : base(message) { }
    }
}
