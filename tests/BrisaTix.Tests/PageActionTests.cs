using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BrisaTix.Droid;
using Xunit;

namespace BrisaTix.Tests
{
    /// <summary>The page's actions, from MainActivity through the renderer to what the user sees.</summary>
    public class PageActionTests
    {
        [Fact]
        public void StartLoadsThePageFromTheAssets()
        {
            using (var app = new AppRun())
            {
                Assert.Equal("LOAD: file:///android_asset/index.html", app.WaitFor("LOAD"));
            }
        }

        [Fact]
        public void CallOpensTheDialer_AnEmptyNumberOpensNothing()
        {
            using (var app = new AppRun())
            {
                // Both navigations run in order on the one UI thread. By the time the DIAL line
                // appears, the empty call has already been handled, so Assert.Single shows it
                // opened nothing.
                app.Page("call", "");
                app.Page("call", "+15550100");
                app.WaitFor("INTENT: android.intent.action.DIAL tel:+15550100");
                Assert.Single(app.Lines, line => line.StartsWith("INTENT"));
            }
        }

        [Fact]
        public void EmailComposesAMailToTheAddress()
        {
            using (var app = new AppRun())
            {
                app.Page("email", "support@example.com");
                app.WaitFor("INTENT: android.intent.action.SENDTO mailto:support@example.com?subject=Help%20with%20BrisaTix");
            }
        }

        [Fact]
        public void WebAndPdfOpenTheBrowser()
        {
            using (var app = new AppRun())
            {
                app.Page("web", "https://example.com/");
                app.Page("pdf", "https://example.com/manual.pdf");
                app.WaitFor("INTENT: android.intent.action.VIEW https://example.com/");
                app.WaitFor("INTENT: android.intent.action.VIEW https://example.com/manual.pdf");
            }
        }

        [Fact]
        public void FeedbackOpensTheStoreListingOfThePackage()
        {
            using (var app = new AppRun())
            {
                app.Page("feedback");
                // The id comes from the package attribute of the AndroidManifest.xml that
                // Phone.Install read.
                app.WaitFor("INTENT: android.intent.action.VIEW market://details?id=com.drarevan.axxessapplication");
            }
        }

        [Fact]
        public void AjaxAnswersTheCallbackWithJsonBytesOrFailure()
        {
            using (var server = new TestServer(Encoding.ASCII.GetBytes("{\"a\":1}")))
            using (var app = new AppRun())
            {
                // cb names the page function that gets the result. A json body is passed as an
                // object, and a buffer body as the seven body bytes in decimal. The 404 from
                // "missing" gives success false with an empty obj.
                app.Page("ajax", $"{{\"url\": \"{server.Url}boards.json\", \"returnType\": \"json\", \"cb\": \"Json\"}}");
                app.Page("ajax", $"{{\"url\": \"{server.Url}boards.json\", \"returnType\": \"buffer\", \"cb\": \"Bytes\"}}");
                app.Page("ajax", $"{{\"url\": \"{server.Url}missing\", \"returnType\": \"json\", \"cb\": \"Missing\"}}");
                app.WaitFor("JS: Json({success: true, obj:{\"a\":1}})");
                app.WaitFor("JS: Bytes({success: true, obj:[123,34,97,34,58,49,125]})");
                app.WaitFor("JS: Missing({success: false, obj:{}})");
            }
        }

        [Fact]
        public void AlertWithTwoButtonsAnswersTheTappedOne_WithOneButtonAnswersFalse()
        {
            using (var app = new AppRun())
            {
                app.Page("alert", "{\"title\": \"BrisaTix\", \"text\": \"Continue?\", \"button1\": \"Yes\", \"button2\": \"No\", \"callback\": \"Asked\"}");
                // The dialog line lists title, text and each button, and the tap is only sent
                // after it is shown.
                app.WaitFor("DIALOG: BrisaTix | Continue? | Yes | No");
                StandIn.Phone.Tap("Yes");
                app.WaitFor("JS: Asked('True')");

                app.Page("alert", "{\"title\": \"BrisaTix\", \"text\": \"Done.\", \"button1\": \"OK\", \"button2\": \"\", \"callback\": \"Told\"}");
                // With an empty button2 only OK is listed, and tapping it still answers 'False'.
                app.WaitFor("DIALOG: BrisaTix | Done. | OK");
                StandIn.Phone.Tap("OK");
                app.WaitFor("JS: Told('False')");
            }
        }

        [Fact]
        public void BackButtonIsHandedToThePage()
        {
            using (var app = new AppRun())
            {
                StandIn.Phone.Back();
                // Back is delivered to the foreground activity's OnBackPressed, which passes it on
                // as a script call to the page.
                app.WaitFor("JS: HandleBackButton();");
            }
        }

        [Fact]
        public void ActionUrlsSplitIntoActionAndDecodedData_OtherUrlsAreNotActions()
        {
            // Only the part after "?" is decoded, so %3F and %3D inside the data stay part of it.
            // A URL with no "?" gives empty data, and a non-hybrid URL gives null.
            Assert.Equal(new[] { "web", "https://example.com/?a=1" }, HybridWebViewRenderer.ParseActionUrl("hybrid:web?https%3A%2F%2Fexample.com%2F%3Fa%3D1"));
            Assert.Equal(new[] { "checkForDevices", "" }, HybridWebViewRenderer.ParseActionUrl("hybrid:checkForDevices"));
            Assert.Null(HybridWebViewRenderer.ParseActionUrl("https://example.com/"));
        }
    }

    /// <summary>A test's own HTTP server on 127.0.0.1: answers every path but "missing" with the body.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public TestServer(byte[] body)
        {
            // Random.Next(20000) gives 0 to 19999, so the port falls between 20000 and 39999. If
            // that port is already taken, Start throws.
            int port = 20000 + new Random().Next(20000);
            Url = $"http://127.0.0.1:{port}/";
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            Task.Run(async () =>
            {
                // IsListening is checked before each wait, so after Dispose closes the listener no
                // new request is taken.
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context = await m_Listener.GetContextAsync();
                    // Only the path /missing gets 404 with no body. Every other path gets 200 and
                    // the same body.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    if (context.Response.StatusCode == 200)
                    {
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
