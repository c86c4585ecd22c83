namespace AlnoLio.AdBlock;

// What the content script applies to one page: hiding CSS, procedural
// selectors and scriptlet calls (name first, then its arguments).
public sealed class PageRules
{
    public bool Off;            // @@...$document: leave the page alone
    public bool GenericHide;    // no generic hiding on this page
    public string Css = "";
    public List<string> Procedural = [];
    public List<string[]> Scriptlets = [];
}
