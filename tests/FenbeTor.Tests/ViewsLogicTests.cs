using FenbeTor.Logic.RCLibrary;
using Xunit;

namespace FenbeTor.Tests
{
    // Logic that the WPF views run and that runs under Mono
    public class ViewsLogicTests
    {
        // EditBookDlg.url_TextChanged: a YouTube link typed in the book editor fills the thumbnail box; a Vimeo link is known as one
        [Fact]
        public void YouTubeLinkInTheBookEditorGivesItsThumbnail()
        {
            // The book editor reads the video id from the link and puts it into the configurable
            // thumbnail URL; this test does the same.
            var parser = new ReqParser();
            string url = "https://www.youtube.com/watch?v=abc123XYZ";

            Assert.True(parser.IsYouTubeUrl(url));
            string thumbnail = DataMgr.GetStringForConfigurableParam(ConfigurableParams.Misc_YouTube_ThumbnailURL, parser.GetYouTubeVideoId(url), false);

            Assert.Equal("https://img.youtube.com/vi/abc123XYZ/0.jpg", thumbnail);
            // Short youtu.be links carry the id as the path, not as a v= parameter.
            Assert.Equal("ap1am2pXYZq", parser.GetYouTubeVideoId("https://youtu.be/ap1am2pXYZq"));
            // Query parameters after the id, such as a start time, are not part of the id.
            Assert.Equal("abc123XYZ", parser.GetYouTubeVideoId(url + "&t=30s"));
            Assert.True(parser.IsVimeoUrl("https://vimeo.com/76979871"));
        }

        // BrowserViewCef.cloudItBtn_Click: the shown page's title, description and image fill the book editor
        [Fact]
        public void WebPageInTheBrowserGivesTheBookEditorItsData()
        {
            string title, descr, thumbnail;
            new UtilMedia().GetWebsiteData("<html><head><title></title><meta property=\"og:image\" content=\"http://localhost/cover.png\"></head></html>",
                "http://localhost/lake.html", out title, out descr, out thumbnail);
            // An empty <title> element gives an empty title rather than null, and og:image still
            // fills the thumbnail.
            Assert.Equal("", title);
            Assert.Equal("http://localhost/cover.png", thumbnail);

            // With no <title> element, the title and description come from the name="title" and
            // name="description" meta tags.
            new UtilMedia().GetWebsiteData("<html><head><meta name=\"title\" content=\"Lake Birds\"/><meta name=\"description\" content=\"Herons and kingfishers\"/></head></html>",
                "http://localhost/lake.html", out title, out descr, out thumbnail);
            Assert.Equal("Lake Birds", title);
            Assert.Equal("Herons and kingfishers", descr);
        }

    }
}
