using System.Windows.Media;

namespace AlnoLio;

/// <summary>A program from the Start menu: its name, its AppsFolder id and (when loaded) its icon.</summary>
public sealed record StartApp(string Name, string Id, ImageSource? Icon);
