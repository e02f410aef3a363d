/*
 * Checks the public helpers of ToolsLib: the encryption round trip, text-to-number and truth
 * parsing, and a form POST against a local HttpListener.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Galvira.Utils;
using Xunit;

public class ToolsLibTests {
    [Fact]
    public void PublicCalls() {
        Assert.Equal("auction user", ToolsLib.Decrypt(ToolsLib.Encrypt("auction user", "key"), "key"));
        Assert.Equal(42, ToolsLib.Val("42"));
        // Text that is not a number gives 0.
        Assert.Equal(0, ToolsLib.Val("forty"));
        Assert.False(ToolsLib.isTrue("0") || ToolsLib.isTrue("False") || ToolsLib.isTrue("falsch") || ToolsLib.isTrue(null));
        Assert.True(ToolsLib.isTrue("1"));
    }

    [Fact]
    public void getHttpResponsePostsAndReturnsTheAnswerOrThrows() {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:8399/");
        listener.Start();
        // Answers one request with its method, content type and body, so the assertion below sees
        // what getHttpResponse sent.
        Task.Run(() => {
            HttpListenerContext context = listener.GetContext();
            string sBody = new StreamReader(context.Request.InputStream).ReadToEnd();
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                writer.Write(context.Request.HttpMethod + " " + context.Request.ContentType + " " + sBody);
        });
        Assert.Equal("POST application/x-www-form-urlencoded a=1&b=2", ToolsLib.getHttpResponse("a=1&b=2", "http://localhost:8399/"));
        // With the listener stopped, the same call fails with a WebException.
        listener.Stop();
        Assert.Throws<WebException>(() => ToolsLib.getHttpResponse("a=1", "http://localhost:8399/"));
    }
}
