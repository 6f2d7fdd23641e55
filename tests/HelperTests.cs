/*
 * Tests IsolatedStorageHelper and WebRequestMaker: settings read back through a second settings
 * instance, file writes with and without overwrite, and HTTP requests answered by a TcpListener on
 * loopback that plays the server by hand. The network test runs three phases in order on one
 * listener. First comes a POST whose body must arrive whole. Then two requests are answered one
 * connection at a time. Last, a server that accepts but never answers must give exactly one
 * failure callback after the timeout.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Doubaner.Phone;
using Xunit;

public class HelperTests
{
    [Fact]
    public void KeepsSettingsAcrossRunsAndAFileUnlessOverwritten()
    {
        var helper = new IsolatedStorageHelper();
        helper.SetSetting("HelperTests.answer", 42);
        // A second settings instance, built through the non-public constructor, reads the store
        // afresh, so finding 42 there shows the value was written out and not just kept in the
        // first instance.
        var nextRun = (IsolatedStorageSettings)Activator.CreateInstance(typeof(IsolatedStorageSettings), true);
        Assert.Equal(42, nextRun["HelperTests.answer"]);
        Assert.Null(helper.GetSetting("HelperTests.missing"));

        // Deleting first lets each run begin without the file, so "first" is this run's write and
        // the second call, with overwrite false, must leave it in place.
        helper.DeleteFile("HelperTests.txt");
        helper.CreateFileWithContent("HelperTests.txt", "first", false);
        helper.CreateFileWithContent("HelperTests.txt", "second", false);
        Assert.Equal("first", Read("HelperTests.txt"));
        helper.CreateFileWithContent("HelperTests.txt", "third", true);
        Assert.Equal("third", Read("HelperTests.txt"));
    }

    [Fact]
    public void PostsItsBodyKeepsTwoRequestsApartAndReportsASilentServerOnceAfterTheTimeout()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        string received = null, replied = null;
        var done = new ManualResetEventSlim();
        new WebRequestMaker().StartWithPostAndTimeout(url, TimeSpan.FromSeconds(10), reply =>
        {
            replied = new StreamReader(reply).ReadToEnd();
            done.Set();
        }, () => done.Set(), "isbn=9787111213826&max=20");
        using (var client = listener.AcceptTcpClient())
        {
            var request = new byte[4096];
            int length = 0;
            // Headers and body can come in separate reads, so the server keeps reading until the
            // body's last field has arrived; the 4096-byte buffer bounds the request.
            while (!Encoding.ASCII.GetString(request, 0, length).EndsWith("&max=20"))
                length += client.GetStream().Read(request, length, request.Length - length);
            received = Encoding.ASCII.GetString(request, 0, length);
            client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"));
            // Content-Length 2 lets the client finish the reply while the connection stays open;
            // waiting inside the using block keeps the socket alive until the callback has run.
            Assert.True(done.Wait(5000));
        }
        Assert.StartsWith("POST / HTTP/1.1", received);
        Assert.Equal("ok", replied);

        var answered = new CountdownEvent(2);
        int completed = 0;
        for (int i = 0; i < 2; i++)
            new WebRequestMaker().StartWithTimeout(url, TimeSpan.FromSeconds(10), reply =>
            {
                Interlocked.Increment(ref completed);
                answered.Signal();
            }, () => answered.Signal());
        for (int i = 0; i < 2; i++)
            using (var client = listener.AcceptTcpClient())
            {
                client.GetStream().Read(new byte[4096], 0, 4096);
                client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                Thread.Sleep(300);
            }
        Assert.True(answered.Wait(5000));
        // Only the success callback increments completed, so the countdown reaching zero with
        // completed at 2 shows that neither request failed.
        Assert.Equal(2, completed);

        int failures = 0, completions = 0;
        new WebRequestMaker().StartWithTimeout(url, TimeSpan.FromSeconds(0.5), reply => completions++, () => failures++);
        // The connection is accepted but never answered. Two seconds is well past the 0.5 s
        // timeout, so one failure must already be reported while the socket is still open. After
        // the socket closes and the listener stops, the count must stay at one with no completion.
        using (listener.AcceptTcpClient())
        {
            Thread.Sleep(2000);
            Assert.Equal(1, failures);
        }
        Thread.Sleep(500);
        listener.Stop();
        Assert.Equal(1, failures);
        Assert.Equal(0, completions);
    }

    private static string Read(string file)
    {
        using (var store = IsolatedStorageFile.GetUserStoreForApplication())
        using (var reader = new StreamReader(store.OpenFile(file, FileMode.Open)))
            return reader.ReadToEnd();
    }
}
