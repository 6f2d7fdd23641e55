// Stand-in for the Douban book API (api.douban.com) and its cover images (img*.douban.com), which
// can't be reached from here: an HTTP proxy on a loopback port whose answers are rendered from
// catalog.xml, in the Atom shape that the app's XmlParser reads. A cover is a blank placeholder
// picture; an unknown ISBN or URL gives 404. Run: DoubanServer [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;

public class DoubanServer
{
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Db = "http://www.douban.com/xmlns/";
    private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
    private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearchrss/1.0/";
    private static readonly byte[] BlankCover = Encoding.ASCII.GetBytes("P5\n60 80\n255\n").Concat(Enumerable.Repeat((byte)255, 60 * 80)).ToArray();
    private readonly XElement _catalog;

    /// <summary>The URL of each request received, in order.</summary>
    public readonly List<string> Requests = new List<string>();

    public DoubanServer(string catalogFile)
    {
        _catalog = XElement.Load(catalogFile);
    }

    public static void Main(string[] args)
    {
        var server = new DoubanServer(Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
        int port = server.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine("[Douban API stand-in] HTTP proxy on 127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on the loopback port (0: any free one) and returns it.</summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = reader.ReadLine()?.Split(' ');
            if (requestLine == null)
                return;
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            // As a proxy it is asked for absolute URLs; a path alone is taken as the API's.
            var url = new Uri(new Uri("http://api.douban.com/"), requestLine[1]);
            lock (Requests)
                Requests.Add(url.ToString());
            string status = "200 OK", type = "application/atom+xml; charset=utf-8";
            var body = Answer(url, ref type);
            if (body == null)
            {
                status = "404 Not Found";
                body = Encoding.ASCII.GetBytes("Not found");
            }
            Console.WriteLine("[Douban API stand-in] " + requestLine[0] + " " + url + " " + status);
            // Each connection carries one request, unlike the persistent connections that HTTP/1.1
            // gives by default: the answer says Connection: close, and the socket is closed after
            // it.
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
            stream.Write(body);
        }
    }

    private byte[] Answer(Uri url, ref string type)
    {
        var books = _catalog.Elements("book");
        var lookup = Regex.Match(url.AbsolutePath, @"^/book/subject/isbn/([0-9X]+)(/reviews)?$");
        var book = url.Host == "api.douban.com" && lookup.Success ? books.FirstOrDefault(b => (string)b.Attribute("isbn") == lookup.Groups[1].Value) : null;
        if (book != null)
        {
            var query = HttpUtility.ParseQueryString(url.Query);
            var answer = lookup.Groups[2].Success
                ? Reviews(book, int.Parse(query["start-index"] ?? "1"), int.Parse(query["max-results"] ?? "10"))
                : Entry(book);
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + answer);
        }
        type = "image/x-portable-graymap";
        var cover = url.GetLeftPart(UriPartial.Path);
        return Regex.IsMatch(url.Host, @"^img\d*\.douban\.com$") && books.Any(b => (string)b.Attribute("cover") == cover) ? BlankCover : null;
    }

    private static XElement Entry(XElement book)
    {
        return new XElement(Atom + "entry",
            new XAttribute(XNamespace.Xmlns + "db", Db),
            new XAttribute(XNamespace.Xmlns + "gd", Gd),
            new XElement(Atom + "id", "http://api.douban.com/book/subject/isbn/" + (string)book.Attribute("isbn")),
            new XElement(Atom + "title", (string)book.Attribute("title")),
            new XElement(Atom + "author", new XElement(Atom + "name", (string)book.Attribute("author"))),
            new XElement(Atom + "link", new XAttribute("href", (string)book.Attribute("cover")), new XAttribute("rel", "image")),
            new XElement(Atom + "summary", (string)book.Element("summary")),
            new[] { "isbn", "pages", "translator", "price", "publisher", "pubdate" }.Select(name =>
                new XElement(Db + "attribute", new XAttribute("name", name == "isbn" ? "isbn13" : name), (string)book.Attribute(name))),
            new XElement(Db + "attribute", new XAttribute("name", "author-intro"), (string)book.Element("author-intro")),
            new XElement(Gd + "rating",
                new XAttribute("average", (string)book.Attribute("rating")),
                new XAttribute("max", "10"), new XAttribute("min", "0"),
                new XAttribute("numRaters", (string)book.Attribute("raters"))));
    }

    /// <summary>The book's reviews from the 1-based startIndex, at most maxResults of them.</summary>
    private static XElement Reviews(XElement book, int startIndex, int maxResults)
    {
        var reviews = book.Elements("review").ToList();
        return new XElement(Atom + "feed",
            new XAttribute(XNamespace.Xmlns + "gd", Gd),
            new XAttribute(XNamespace.Xmlns + "opensearch", OpenSearch),
            new XElement(Atom + "title", (string)book.Attribute("title") + " 的评论"),
            new XElement(OpenSearch + "startIndex", startIndex),
            new XElement(OpenSearch + "totalResults", reviews.Count),
            reviews.Skip(startIndex - 1).Take(maxResults).Select(review => new XElement(Atom + "entry",
                new XElement(Atom + "title", (string)review.Attribute("title")),
                new XElement(Atom + "author", new XElement(Atom + "name", (string)review.Attribute("author"))),
                new XElement(Atom + "updated", (string)review.Attribute("updated")),
                new XElement(Atom + "summary", review.Value),
                new XElement(Gd + "rating", new XAttribute("value", (string)review.Attribute("rating")), new XAttribute("max", "5"), new XAttribute("min", "1")))));
    }
}
