/*
 * Runs the embedded bridge script, privacy script and stylesheet through DocumentStartScripts and
 * checks that the privacy script, the third one, has every marker filled. It must hold the config
 * and the given wall value and keep the top-frame guard, and the bridge must be the second script.
 */
namespace VeilE2.Tests;

// privacy.js, as embedded, keeps the places its settings go.
public class PageScriptsTests
{
    /// <summary>
    /// Reads an embedded file by name, failing with that name if it is missing.
    /// </summary>
    private static string Resource(string name)
    {
        using var stream = typeof(PrivacyScripts).Assembly.GetManifestResourceStream(name);
        Assert.True(stream != null, name + " is not embedded");
        using var reader = new StreamReader(stream!);
        return reader.ReadToEnd();
    }

    [Fact]
    public void The_document_start_scripts_carry_the_filled_in_privacy_layer()
    {
        var scripts = PrivacyScripts.DocumentStartScripts(Resource("web.bridge.js"), Resource("web.privacy.js"),
            Resource("web.privacy.css"), new VeilSettings(), "#123456");
        var privacy = scripts[2];
        Assert.DoesNotContain(PrivacyScripts.ConfigMarker, privacy);
        Assert.DoesNotContain(PrivacyScripts.CssMarker, privacy);
        Assert.DoesNotContain(PrivacyScripts.WallMarker, privacy);
        Assert.Contains("\"hiddenSalt\"", privacy);
        Assert.Contains("\"#123456\"", privacy);
        Assert.Contains("window.__veilBridge", scripts[1]);
        Assert.StartsWith("if (window === window.top", privacy);
    }
}
