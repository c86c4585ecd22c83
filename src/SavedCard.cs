using System;

namespace AlnoLio;

/// <summary>A saved payment card. Only the last four digits are ever shown.</summary>
public class SavedCard
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string NameOnCard { get; set; } = "";
    public string Number { get; set; } = "";
    public int ExpMonth { get; set; }
    public int ExpYear { get; set; }
    public DateTime Updated { get; set; } = DateTime.Now;

    /// <summary>
    /// A number shorter than four characters is returned whole; otherwise "12345678" shows as "••••
    /// 5678".
    /// </summary>
    public string Masked => Number.Length < 4 ? Number : "•••• " + Number.Substring(Number.Length - 4);
}
