using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Navicraft.Webext;
using Xunit;

namespace Docflow2.Tests
{
    public class WebextClickDataTests
    {
        private static readonly DateTime At = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void Parse_ReadsFieldsAndRect()
        {
            var d = WebextClickData.Parse("{\"label\":\"送信\",\"tagName\":\"BUTTON\",\"selector\":\"#send\",\"url\":\"http://localhost/a\","
                + "\"rect\":{\"left\":10,\"top\":20,\"width\":80,\"height\":24},\"dpr\":1.25}", At)!;
            Assert.Equal("送信", d.Label);
            Assert.Equal("BUTTON", d.TagName);
            Assert.Equal("#send", d.Selector);
            Assert.Equal("http://localhost/a", d.Url);
            Assert.Equal((10d, 20d, 80d, 24d), (d.RectLeft, d.RectTop, d.RectWidth, d.RectHeight));
            Assert.Equal(1.25, d.Dpr);
            Assert.Equal(At, d.ReceivedUtc);
        }

        [Fact]
        public void Parse_AcceptsAliasesAndDefaultsDpr()
        {
            var d = WebextClickData.Parse("{\"text\":\"保存\",\"tag\":\"A\",\"rect\":{\"x\":1,\"y\":2,\"w\":3,\"h\":4}}", At)!;
            Assert.Equal("保存", d.Label);
            Assert.Equal("A", d.TagName);
            Assert.Equal((1d, 2d, 3d, 4d), (d.RectLeft, d.RectTop, d.RectWidth, d.RectHeight));
            Assert.Equal(1.0, d.Dpr);
            Assert.Equal("名前", WebextClickData.Parse("{\"name\":\"名前\"}", At)!.Label);
        }

        [Fact]
        public void Parse_BadJsonGivesNull()
        {
            Assert.Null(WebextClickData.Parse("{label:", At));
            Assert.Null(WebextClickData.Parse("", At));
        }

        [Fact]
        public void Correlates_OnlyInsideTheWindow()
        {
            var d = WebextClickData.Parse("{\"label\":\"x\"}", At)!;
            Assert.True(d.Correlates(At.AddMilliseconds(-150)));
            Assert.True(d.Correlates(At.AddMilliseconds(200)));
            Assert.False(d.Correlates(At.AddMilliseconds(-201)));
            Assert.True(d.Correlates(At.AddMilliseconds(900), 1000));
        }
    }

    public class ElementListenerTests
    {
        // 拡張機能のバックグラウンドからの要求と同じ Origin を付ける
        private static readonly HttpClient Http = new HttpClient { DefaultRequestHeaders = { { "Origin", "chrome-extension://lcfjooiecahccmjaipimfaidcnaihadb" } } };

        private static string BaseUrl(ElementListener l)
        {
            var port = (int)typeof(ElementListener).GetField("_activePort", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(l)!;
            return "http://localhost:" + port;
        }

        [Fact]
        public async Task PostClickJson_RaisesRawJsonReceived()
        {
            using var l = new ElementListener();
            var got = new TaskCompletionSource<string>();
            l.RawJsonReceived += s => got.TrySetResult(s);
            l.Start();

            var body = "{\"label\":\"次へ\"}";
            var resp = await Http.PostAsync(BaseUrl(l) + "/click", new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal(body, await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task OtherRequests_AreRefused_AndOptionsAnswersCors()
        {
            using var l = new ElementListener();
            l.Start();
            var url = BaseUrl(l);

            var text = await Http.PostAsync(url + "/click", new StringContent("hi", Encoding.UTF8, "text/plain"));
            Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);
            var otherPath = await Http.PostAsync(url + "/other", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, otherPath.StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Http.GetAsync(url + "/click")).StatusCode);

            var options = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, url + "/click"));
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("*", string.Join(",", options.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Contains("POST", string.Join(",", options.Headers.GetValues("Access-Control-Allow-Methods")));
        }

        [Fact]
        public async Task RequestsFromWebPagesOrWithoutOrigin_AreRefused()
        {
            using var l = new ElementListener();
            int raised = 0;
            l.RawJsonReceived += _ => Interlocked.Increment(ref raised);
            l.Start();
            var url = BaseUrl(l) + "/click";

            var page = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent("{\"label\":\"偽\"}", Encoding.UTF8, "application/json") };
            page.Headers.Add("Origin", "http://127.0.0.1:8765");
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(page)).StatusCode);
            var preflight = new HttpRequestMessage(HttpMethod.Options, url);
            preflight.Headers.Add("Origin", "https://example.com");
            var refused = await Http.SendAsync(preflight);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
            using var plain = new HttpClient();
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
            Assert.Equal(0, raised);
        }
    }
}
