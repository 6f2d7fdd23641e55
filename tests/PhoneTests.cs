/*
 * Drives the app end to end through Phone.Run, which feeds each test's input lines to the host and
 * returns one screen per line, so screens[i] is what the app shows after the i-th line and
 * screens[0] is the start. Assertions check the rendered page tree, the status bar and, through
 * Phone.Requests, how often the shared Douban server was asked for a URL. The helper Picture
 * builds barcode images for the camera input.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZXing;

public class PhoneTests
{
    [Fact]
    public void StartsOnSearchPageAndBackOnItClosesTheApp()
    {
        // Three input lines give screens [0] to [3]; back on the search page ends the session,
        // which the last screen's closing line shows.
        var screens = Phone.Run("tap 查询", "type txtCode 123", "back");
        Assert.StartsWith("[WillMob.Stat] session opened", screens[0]);
        Assert.Contains("+-- Doubaner.Views.SearchPage\n| TextBox txtCode: []\n| Button btnSearch: (查询)", screens[0]);
        Assert.Contains("| app bar: [扫描]", screens[0]);
        Assert.Contains("+-- Doubaner.Views.SearchPage", screens[1]);
        Assert.Contains("TextBox txtCode: [123]", screens[2]);
        Assert.Contains("[WillMob.Stat] session closed", screens[3]);
    }

    [Fact]
    public void LooksUpATypedIsbnAndBackClearsTheBook()
    {
        // Seven lines give screens [0] to [7]: [3] is after the first wait, [4] after back, [6]
        // right after the second tap and [7] after its wait.
        var screens = Phone.Run("type txtCode 9787111213826", "tap 查询", "wait 2", "back", "type txtCode 9787020024759", "tap 查询", "wait 2");
        Assert.Contains("(status bar: 查找中...)", screens[3]);
        Assert.Contains("|   TextBlock: Java编程思想（第4版）\n|   TextBlock: 作者:[美] Bruce Eckel\n|   TextBlock: 译者:陈昊鹏\n|   TextBlock: 出版社:机械工业出版社\n"
            + "|   TextBlock: 出版年:2007-6\n|   TextBlock: 页数:880\n|   TextBlock: 定价:108.00元\n|   TextBlock: 评分:9.1", screens[3]);
        Assert.Contains("+-- Doubaner.Views.SearchPage\n| TextBox txtCode: []", screens[4]);
        // Right after the second tap the earlier book must already be gone, not merely replaced
        // once the new result arrives.
        Assert.DoesNotContain("Java", screens[6]);
        Assert.Contains("TextBlock: 围城", screens[7]);
        Assert.DoesNotContain("译者", screens[7]);
    }

    [Fact]
    public void AnUnknownIsbnShowsNotFoundForThreeSeconds()
    {
        // Not found shows after 1.5 seconds; 3 seconds later, 4.5 in all, the status bar must be
        // gone, which bounds how long the message stays.
        var screens = Phone.Run("type txtCode 9780000000002", "tap 查询", "wait 1.5", "wait 3");
        Assert.Contains("| status bar: 未找到...", screens[3]);
        Assert.DoesNotContain("status bar", screens[4]);
    }

    [Fact]
    public void ReadsTheReviewsOnceOnPanoramaItemThree()
    {
        var swipe = "swipe panoramaMain";
        // Three swipes reach item three, the wait lets the reviews load, four more swipes return
        // to it and the last wait gives any second fetch time to happen.
        var screens = Phone.Run("type txtCode 9787111213826", "tap 查询", "wait 2", swipe, swipe, swipe, "wait 2", swipe, swipe, swipe, swipe, "wait 1");
        Assert.Contains("(status bar: 获取评论中...)", screens[7]);
        Assert.Contains("ListBox: 3 items\n|     #1\n|       TextBlock: 经典中的经典\n|       TextBlock: 书虫\n|       TextBlock: 5星\n"
            + "|       TextBlock: 03/02/2011 01:30:00\n|       TextBlock: 每一章都值得反复读，例子讲得透。", screens[7]);
        Assert.Contains("ListBox: 3 items", screens[12]);
        Assert.DoesNotContain("获取评论中", screens[12]);
        // Exactly one reviews request shows the return visit reused the loaded list; counts come
        // from the Douban server shared by every test in the process.
        Assert.Equal(1, Phone.Requests("http://api.douban.com/book/subject/isbn/9787111213826/reviews?start-index=1&max-results=20"));
    }

    [Fact]
    public void ScansABarcodeAndLooksItUp()
    {
        var picture = Picture("9787544253994");
        // The camera line sets the picture the camera will give, so screens[3] is after the scan
        // tap and the wait.
        var screens = Phone.Run("camera " + picture, "tap 扫描", "wait 2");
        Assert.Contains("TextBlock: 百年孤独", screens[3]);
    }

    [Fact]
    public void AnUndecodablePictureTellsTheScanFailed()
    {
        var picture = Path.GetTempFileName();
        // An 8 by 8 binary PGM with all 64 pixels at 255 is plain white, so there is no barcode to
        // decode.
        File.WriteAllBytes(picture, System.Text.Encoding.ASCII.GetBytes("P5\n8 8\n255\n").Concat(Enumerable.Repeat((byte)255, 64)).ToArray());
        var screens = Phone.Run("camera " + picture, "tap 扫描", "wait 1", "back");
        // After the wait the scan page is still showing; back returns to the search page, which
        // then holds the failure text.
        Assert.Contains("+-- WP7.ScanBarCode.ScanPage", screens[3]);
        Assert.Contains("+-- Doubaner.Views.SearchPage", screens[4]);
        Assert.Contains("TextBlock txtDesc: 扫描失败，请重试！", screens[4]);
    }

    [Fact]
    public void FetchesACoverOnceAndThenTakesItFromTheStore()
    {
        var cover = "http://img3.douban.com/lpic/s1070222.jpg";
        // The server is shared across tests, so the count is compared with its value before this
        // run rather than with zero.
        var before = Phone.Requests(cover);
        // Both lookups happen in one run and so share its store, while each Run starts with an
        // empty store.
        var screens = Phone.Run("type txtCode 9787020024759", "tap 查询", "wait 2", "back", "type txtCode 9787020024759", "tap 查询", "wait 2");
        Assert.Contains("Image: picture of 4813 bytes", screens[3]);
        Assert.Contains("Image: picture of 4813 bytes", screens[7]);
        // One request although the book is shown twice means the second image came from the store.
        Assert.Equal(before + 1, Phone.Requests(cover));
    }

    /// <summary>An EAN-13 barcode of the code, as a binary PGM picture for the stand-in camera.</summary>
    private static string Picture(string code)
    {
        var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.EAN_13, Options = { Width = 300, Height = 100, Margin = 10 } }.Write(code);
        var file = Path.GetTempFileName();
        // P5 header: magic, width and height taken from the writer's actual output, then the
        // maximum grey value 255.
        var header = System.Text.Encoding.ASCII.GetBytes("P5\n" + pixels.Width + " " + pixels.Height + "\n255\n");
        // The writer gives four bytes per pixel; keeping the first of each four yields one grey
        // byte per pixel as P5 expects, enough since the barcode is only black and white.
        File.WriteAllBytes(file, header.Concat(pixels.Pixels.Where((value, i) => i % 4 == 0)).ToArray());
        return file;
    }
}
