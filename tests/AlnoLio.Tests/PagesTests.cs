using Xunit;

namespace AlnoLio.Tests;

public class PagesTests
{
    [Fact]
    public void Web_pages_are_recorded()
    {
        Assert.True(MainWindow.Recordable("https://www.bbc.co.uk/news"));
        Assert.True(MainWindow.Recordable("http://example.org/a?b=c"));
        Assert.True(MainWindow.Recordable("HTTPS://Example.org/"));
    }

    [Fact]
    public void The_browsers_own_pages_blanks_and_other_schemes_are_not()
    {
        Assert.False(MainWindow.Recordable(null));
        Assert.False(MainWindow.Recordable(""));
        Assert.False(MainWindow.Recordable("about:blank"));
        Assert.False(MainWindow.Recordable("not a web address"));
        Assert.False(MainWindow.Recordable(MainWindow.StartUrl));
        Assert.False(MainWindow.Recordable(MainWindow.StartUrl + "help.html?panel=1"));
        Assert.False(MainWindow.Recordable("https://START.cyvavo/chats.html"));
        Assert.False(MainWindow.Recordable("file:///C:/Users/me/letter.pdf"));
        Assert.False(MainWindow.Recordable("data:text/html,<p>hi</p>"));
        Assert.False(MainWindow.Recordable("edge://settings"));
        // A site whose name merely starts like the start page's is a web page like any other.
        Assert.True(MainWindow.Recordable("https://start.cyvavo.example/"));
    }

    [Fact]
    public void The_chosen_engine_is_used_and_an_unknown_one_falls_back_to_the_first()
    {
        var first = MainWindow.SearchEngines[0];
        var other = MainWindow.SearchEngines[^1];
        Assert.NotEqual(first.Key, other.Key);
        string was = MainWindow.S.SearchEngine;
        try
        {
            MainWindow.S.SearchEngine = other.Key;
            Assert.Equal(other, MainWindow.Engine());
            Assert.Equal(other.Url, MainWindow.SearchUrl);

            MainWindow.S.SearchEngine = "no-such-engine";
            Assert.Equal(first, MainWindow.Engine());

            MainWindow.S.SearchEngine = "";
            Assert.Equal(first, MainWindow.Engine());
            Assert.Equal(first.Url, MainWindow.SearchUrl);
        }
        finally { MainWindow.S.SearchEngine = was; }
    }
}
