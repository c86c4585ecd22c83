using AlnoLio.AdBlock;
using Xunit;

namespace AlnoLio.Tests;

// The ad-block engine as the browser drives it: lists in, Finish, then
// Match for each request and RulesFor/GenericFor for each page.
public class AdBlockTests
{
    static FilterEngine Engine(params string[] rules)
    {
        var e = new FilterEngine();
        e.AddList(string.Join("\n", rules));
        e.Finish();
        return e;
    }

    static bool Blocks(FilterEngine e, string url, string page, ReqType type = ReqType.Script, string method = "GET")
        => e.Match(url, page, type, method).Block;

    [Fact]
    public void Patterns_block_what_they_name_and_nothing_else()
    {
        var e = Engine("||doubleclick.net^", "/banner/*/ad.", @"/\/ad[0-9]+\.js/", "||img.site.com^$image", "||form.com^$method=post",
            "/promo/banner-$image", "/adframe.$domain=news.test", "/ads/*$script,third-party",
            "||beacon.test^$method=~get", @"/\/track-[0-9]{10,2000}\//");
        var v = e.Match("https://ads.g.doubleclick.net/pixel", "https://news.com/", ReqType.Image);
        Assert.True(v.Block);
        Assert.Equal("||doubleclick.net^", v.Filter);
        Assert.False(Blocks(e, "https://notdoubleclick.net/", "https://news.com/"));
        Assert.True(Blocks(e, "https://cdn.com/banner/big/ad.gif", "https://news.com/"));
        Assert.True(Blocks(e, "https://cdn.com/js/ad42.js", "https://news.com/"));
        Assert.False(Blocks(e, "https://cdn.com/js/add.js", "https://news.com/"));
        Assert.True(Blocks(e, "https://img.site.com/a.png", "https://news.com/", ReqType.Image));
        Assert.False(Blocks(e, "https://img.site.com/a.js", "https://news.com/"));
        Assert.True(Blocks(e, "https://form.com/send", "https://news.com/", ReqType.Xhr, "POST"));
        Assert.False(Blocks(e, "https://form.com/send", "https://news.com/", ReqType.Xhr, "GET"));
        Assert.True(Blocks(e, "https://beacon.test/hit", "https://news.com/", ReqType.Xhr, "POST"));
        Assert.False(Blocks(e, "https://beacon.test/hit", "https://news.com/", ReqType.Xhr, "GET"));
        Assert.True(Blocks(e, "https://cdn.com/track-1234567890/x.gif", "https://news.com/", ReqType.Image));
        Assert.Same(Verdict.Allow, e.Match("about:blank", "https://news.com/", ReqType.Script));
        // A rule that begins with "/" but is no whole /regex/ still takes its options.
        Assert.True(Blocks(e, "https://cdn.com/promo/banner-1.png", "https://news.com/", ReqType.Image));
        Assert.False(Blocks(e, "https://cdn.com/promo/banner-1.js", "https://news.com/"));
        Assert.True(Blocks(e, "https://cdn.com/adframe.js", "https://news.test/"));
        Assert.False(Blocks(e, "https://cdn.com/adframe.js", "https://other.test/"));
        Assert.True(Blocks(e, "https://cdn.com/ads/x.js", "https://news.com/"));
        Assert.False(Blocks(e, "https://news.com/ads/x.js", "https://news.com/"));
    }

    [Fact]
    public void Party_options_go_by_the_registrable_domain()
    {
        var e = Engine("||cdn.example.co.uk^$third-party", "||stats.other.org^$~third-party");
        Assert.False(Blocks(e, "https://cdn.example.co.uk/a.js", "https://www.example.co.uk/"));
        Assert.True(Blocks(e, "https://cdn.example.co.uk/a.js", "https://www.co.uk.net/"));
        Assert.True(Blocks(e, "https://stats.other.org/a.js", "https://other.org/"));
        Assert.False(Blocks(e, "https://stats.other.org/a.js", "https://news.com/"));
    }

    [Fact]
    public void Domain_option_takes_exclusions_and_entities()
    {
        var e = Engine("ads.js$domain=foo.com|~bar.foo.com", "pop.js$domain=example.*", "track.js$domain=~good.com",
            "only.js$domain=/^foo\\./");   // a regex site isn't matched, but it keeps the rule off other sites
        Assert.True(Blocks(e, "https://cdn.net/ads.js", "https://www.foo.com/"));
        Assert.False(Blocks(e, "https://cdn.net/ads.js", "https://bar.foo.com/"));
        Assert.False(Blocks(e, "https://cdn.net/ads.js", "https://other.com/"));
        Assert.True(Blocks(e, "https://cdn.net/pop.js", "https://www.example.co.uk/"));
        Assert.False(Blocks(e, "https://cdn.net/pop.js", "https://example.com.evil.net/"));
        Assert.True(Blocks(e, "https://cdn.net/track.js", "https://any.org/"));
        Assert.False(Blocks(e, "https://cdn.net/track.js", "https://shop.good.com/"));
        Assert.False(Blocks(e, "https://cdn.net/only.js", "https://other.com/"));
    }

    [Fact]
    public void Exceptions_win_unless_the_block_is_important()
    {
        var e = Engine("||doubleclick.net^", "@@||doubleclick.net^$script,domain=example.org",
            "||tracker.com^$important", "@@||tracker.com^");
        Assert.False(Blocks(e, "https://doubleclick.net/a.js", "https://www.example.org/"));
        Assert.True(Blocks(e, "https://doubleclick.net/a.gif", "https://www.example.org/", ReqType.Image));
        Assert.True(Blocks(e, "https://tracker.com/t.js", "https://news.com/"));
    }

    [Fact]
    public void Redirects_name_the_resource_to_serve()
    {
        var e = Engine("||ads.com/lib.js$script,redirect=noopjs", "||ads.com^", "||ads.com/x.js$redirect-rule=noopjs:5",
            "||quiet.com/a.js$redirect-rule=noopjs");
        var v = e.Match("https://ads.com/lib.js", "https://news.com/", ReqType.Script);
        Assert.True(v.Block);
        Assert.Equal("noopjs", v.Redirect);
        Assert.Equal("noopjs", e.Match("https://ads.com/x.js", "https://news.com/", ReqType.Script).Redirect);
        Assert.Null(e.Match("https://ads.com/y.js", "https://news.com/", ReqType.Script).Redirect);
        // A redirect-rule alone blocks nothing.
        Assert.False(Blocks(e, "https://quiet.com/a.js", "https://news.com/"));
    }

    [Theory]
    [InlineData("||bad.com^$script,badfilter")]
    [InlineData("||bad.com^$badfilter,script")]
    public void Badfilter_switches_off_its_rule_in_either_option_order(string bad)
    {
        var e = Engine("||bad.com^$script", bad, "||worse.com^$badfilter", "||worse.com^");
        Assert.False(Blocks(e, "https://bad.com/a.js", "https://news.com/"));
        Assert.False(Blocks(e, "https://worse.com/a.js", "https://news.com/"));
    }

    [Fact]
    public void Page_exceptions_turn_off_the_page_or_its_generic_hiding()
    {
        var e = Engine("##.ad-banner", "@@||safe.org^$document", "@@||ex.com/forum/*$generichide");
        Assert.True(e.PageIsOff("https://www.safe.org/"));
        Assert.True(e.RulesFor("https://safe.org/").Off);
        Assert.False(e.PageIsOff("https://ex.com/forum/"));
        Assert.True(e.RulesFor("https://ex.com/forum/1").GenericHide);
        Assert.False(e.RulesFor("https://ex.com/news/1").GenericHide);
    }

    [Fact]
    public void Cosmetic_rules_reach_the_pages_they_name()
    {
        var e = Engine("##.ad-banner", "###top-ad", "example.com##.promo", "shop.*##.deal", "~news.com##div[data-ad]",
            "example.com#@#.ad-banner", "other.com#@#.promo", "##.gone", "#@#.gone");
        var css = e.RulesFor("https://www.example.com/").Css;
        Assert.Contains(".promo{display:none!important}", css);
        Assert.Contains("div[data-ad]{display:none!important}", css);
        Assert.Contains(".deal", e.RulesFor("https://shop.co.uk/").Css);
        Assert.DoesNotContain("div[data-ad]", e.RulesFor("https://www.news.com/").Css);
        Assert.DoesNotContain(".promo", e.RulesFor("https://other.com/").Css);

        Assert.Equal(".ad-banner{display:none!important}\n", e.GenericFor("https://news.com/", [".ad-banner", ".none"]));
        Assert.Contains("#top-ad", e.GenericFor("https://news.com/", ["#top-ad"]));
        Assert.Equal("", e.GenericFor("https://www.example.com/", [".ad-banner"]));
        Assert.Equal("", e.GenericFor("https://news.com/", [".gone"]));
    }

    [Fact]
    public void Procedural_and_scriptlet_rules_are_handed_to_the_page_script()
    {
        var e = Engine("example.com##div:has-text(Sponsored)", "example.com##.bar:style(height: 0 !important)",
            "example.com##+js(set-constant.js, foo, true)", "##+js(nowebrtc)", "quiet.com#@#+js()");
        var r = e.RulesFor("https://example.com/");
        Assert.Equal(["div:has-text(Sponsored)"], r.Procedural);
        Assert.Contains(".bar{height: 0 !important}", r.Css);
        Assert.Contains(r.Scriptlets, s => s.SequenceEqual(["set-constant", "foo", "true"]));
        Assert.Contains(r.Scriptlets, s => s.SequenceEqual(["nowebrtc"]));
        Assert.Empty(e.RulesFor("https://quiet.com/").Scriptlets);
        Assert.Equal(["set-constant", "a,b", "c"], FilterEngine.ScriptletArgs("+js(set-constant.js, 'a,b', \"c\")")!);
    }

    [Fact]
    public void Preprocessor_conditions_keep_only_rules_for_this_browser()
    {
        var e = Engine("!#if env_firefox", "||fx.com^", "!#else", "||notfx.com^", "!#endif",
            "!#if env_chromium && !env_safari", "||chrome.com^", "!#endif");
        Assert.False(Blocks(e, "https://fx.com/a.js", "https://news.com/"));
        Assert.True(Blocks(e, "https://notfx.com/a.js", "https://news.com/"));
        Assert.True(Blocks(e, "https://chrome.com/a.js", "https://news.com/"));
    }

    [Fact]
    public void Suffixes_follow_wildcard_and_exception_rules()
    {
        var psl = new Suffixes();
        Assert.Equal("bbc.co.uk", psl.Registrable("www.bbc.co.uk"));
        Assert.Equal("b.foo.kawasaki.jp", psl.Registrable("a.b.foo.kawasaki.jp"));
        Assert.Equal("city.kawasaki.jp", psl.Registrable("www.city.kawasaki.jp"));
        Assert.Equal("foo.kawasaki.jp", psl.Registrable("foo.kawasaki.jp"));
        Assert.Equal("foo.github.io", psl.Registrable("a.foo.github.io"));
        Assert.Equal("example.unknowntld", psl.Registrable("x.example.unknowntld"));
        Assert.Equal("localhost", psl.Registrable("localhost"));
        Assert.Equal("10.0.0.1", psl.Registrable("10.0.0.1"));
        Assert.Equal("www.city", psl.WithoutSuffix("www.city.kawasaki.jp"));
        Assert.Equal("www.example", psl.WithoutSuffix("www.example.co.uk"));
        Assert.Equal("", psl.WithoutSuffix("co.uk"));
    }
}
