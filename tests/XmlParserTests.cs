/*
 * Checks XmlParser against small hand-written Atom fragments: GetBook on a single entry and
 * GetComments on a feed of reviews, including labels added to fields and cases with missing or
 * empty values.
 */
using Doubaner.Core;
using Xunit;

public class XmlParserTests
{
    /// <summary>
    /// The title has spaces around it, the translator attribute is empty and the rating comes from
    /// the average attribute, each case checked below.
    /// </summary>
    private const string Entry = "<?xml version=\"1.0\"?>\n<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:db=\"d\" xmlns:gd=\"g\">\n"
        + "  <title> 书 </title>\n  <author>\n    <name>甲</name>\n  </author>\n  <link href=\"http://img1.douban.com/s.jpg\" rel=\"image\"/>\n"
        + "  <db:attribute name=\"translator\"></db:attribute>\n  <db:attribute name=\"pages\">300</db:attribute>\n"
        + "  <db:attribute name=\"price\">20元</db:attribute>\n  <gd:rating average=\"8.5\" max=\"10\"/>\n</entry>";

    [Fact]
    public void GetBookLabelsItsFieldsAndATranslatorOnlyWhenThereIsOne()
    {
        var book = XmlParser.GetBook(Entry);
        Assert.Equal("书", book.Title);
        Assert.Equal("作者:甲", book.Author);
        Assert.Equal("http://img1.douban.com/s.jpg", book.Image);
        Assert.Equal("页数:300", book.Pages);
        Assert.Equal("定价:20元", book.Price);
        Assert.Equal("评分:8.5", book.Rating);
        // An empty translator yields an empty string, not a bare 译者: label; the next assertion
        // fills it to get the label.
        Assert.Equal("", book.Tranlator);
        Assert.Equal("译者:乙", XmlParser.GetBook(Entry.Replace("translator\"></", "translator\">乙</")).Tranlator);
        // A document with no entry element leaves Title null instead of throwing.
        Assert.Null(XmlParser.GetBook("<feed>\n  <title>no entry</title>\n</feed>").Title);
        // Removing newlines and two-space indents puts the whole entry on one line; pages, price
        // and rating must still be found.
        var compact = XmlParser.GetBook(Entry.Replace("\n", "").Replace("  ", ""));
        Assert.Equal(new[] { "页数:300", "定价:20元", "评分:8.5" }, new[] { compact.Pages, compact.Price, compact.Rating });
    }

    [Fact]
    public void GetCommentsGivesEachReviewAndItsRatingInStars()
    {
        var comments = XmlParser.GetComments("<feed xmlns:gd=\"g\">\n<entry>\n<title>好</title>\n<author><name>丙</name></author>\n"
            + "<updated>2011-03-02T09:30:00Z</updated>\n<summary>值得读</summary>\n<gd:rating value=\"4\"/>\n</entry>\n"
            + "<entry>\n<title>无评分</title>\n<author><name>丁</name></author>\n<updated>2011-03-03T09:30:00Z</updated>\n<summary>一般</summary>\n</entry>\n</feed>");
        Assert.Equal(2, comments.Count);
        // The second review has no gd:rating element, giving an empty rating rather than a star
        // label.
        Assert.Equal("", comments[1].Rating);
        var comment = comments[0];
        Assert.Equal("好", comment.Title);
        Assert.Equal("丙", comment.Author);
        Assert.Equal("值得读", comment.Summary);
        // The rating value 4 becomes 4星.
        Assert.Equal("4星", comment.Rating);
        // Only the year is checked, so the result holds whatever time zone the UTC stamp is shown
        // in.
        Assert.Equal(2011, comment.Updated.Year);
    }
}
