/*
 * Defines PhonePick, an immutable record that bundles an id, a browser tab, a node id, a multiple
 * flag and a site string. Its Deconstruct method lets callers unpack all five values in one
 * positional pattern.
 */
using Microsoft.Web.WebView2.Core;
using QRCoder;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Threading.Timer;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace AlnoLio;

public partial class MainWindow : Window
{
    private partial record PhonePick
    {
        /// <summary>
        /// Defaults to an empty string rather than null, as Site does.
        /// </summary>
        public string Id { get; init; } = "";
        /// <summary>
        /// The null-forgiving default means a PhonePick built without setting Tab holds null
        /// despite the non-nullable type.
        /// </summary>
        public BrowserTab Tab { get; init; } = null!;
        public int NodeId { get; init; }
        public bool Multiple { get; init; }
        public string Site { get; init; } = "";

        /// <summary>
        /// The out parameters come in the order Id, Tab, NodeId, Multiple, Site, and positional
        /// patterns bind in that order. Reordering them would silently swap the same-typed Id and
        /// Site.
        /// </summary>
        public void Deconstruct(out string Id, out BrowserTab Tab, out int NodeId, out bool Multiple, out string Site)
        {
            Id = this.Id;
            Tab = this.Tab;
            NodeId = this.NodeId;
            Multiple = this.Multiple;
            Site = this.Site;
        }
    }
}
