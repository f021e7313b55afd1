/*
 * Runs the built browser-page program as a child process through the dotnet host and checks what
 * it writes to standard output, which holds both its log lines and the JSON-array messages the
 * stub frame sends. Run starts the process either as a renderer for a temporary page script or
 * with no --type, writes the client's message lines to standard input, closes it and collects the
 * output. Messages keeps only the message lines. Each fact then asserts the exact messages and
 * their order for one part of the page's _LiveClient and _Source API, or the logging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace browser_page.Tests
{
    public class BrowserPageTests
    {
        /// <summary>
        /// The program's dll is looked for in the test assembly's own output directory.
        /// </summary>
        private static readonly string ProgramDll = Path.Combine(AppContext.BaseDirectory, "browser-page.dll");

        /// <summary>Starts browser-page as CEF starts a renderer for the page script (or, without one, with no --type),
        /// writes the client's message lines to its standard input and returns its standard output, a line each.</summary>
        private static string[] Run(string page, string webPort, params string[] input)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(ProgramDll);
            // A temp file is written even when page is null, as empty text, and deleted after the
            // process exits; only a non-null page is passed, via --url and with --type=renderer,
            // so the stub's ExecuteProcess runs it as the page script.
            var pageFile = Path.GetTempFileName();
            File.WriteAllText(pageFile, page ?? string.Empty);
            if (page != null)
            {
                start.ArgumentList.Add("--type=renderer");
                start.ArgumentList.Add("--url=" + pageFile);
            }
            // Most tests pass null here; GetWebPortReadsTheVariableElseUndefined expects the page
            // to see undefined in that case and a number for "8080".
            start.Environment["__LANLERIX__WEB_PORT__"] = webPort;
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background and never awaited; draining it keeps
                // the child from blocking on a full error pipe while standard output is read.
                process.StandardError.ReadToEndAsync();
                foreach (var line in input)
                {
                    process.StandardInput.WriteLine(line);
                }
                // Closing standard input ends the stub's read loop, so the context is released and
                // the process can exit; without it ReadToEnd would not return.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                File.Delete(pageFile);
                // Empty entries are dropped, so a final newline adds no empty line to the result.
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static string[] Messages(string page, params string[] input)
        {
            // Lines starting with '[' are the serialized messages; this keeps the log lines on
            // standard output out of the comparisons.
            return Run(page, null, input).Where(line => line.StartsWith("[")).ToArray();
        }

        [Fact]
        public void StartsWithoutTypeAsBrowserProcessAndLogsToConsoleAndFile()
        {
            // With no page there is no --type, so the stub's ExecuteProcess returns -1, which the
            // program is expected to log as its exit code.
            var output = Run(null, null);

            Assert.Contains(output, line => line.Contains(" INFO ") && line.EndsWith("browser page process started  "));
            Assert.Contains(output, line => line.Contains(" INFO ") && line.EndsWith("browser page process exit: -1  "));
            var logFile = Path.Combine(AppContext.BaseDirectory, "logs", $"browser-page_{DateTime.Now:yyyy-MM-dd}.log");
            var logged = File.ReadAllLines(logFile);
            // Each console line must also appear verbatim among the lines of the log file named
            // with today's local date.
            Assert.All(output, line => Assert.Contains(line, logged));
        }

        [Fact]
        public void PageGetsLiveClientAndSource()
        {
            var messages = Messages(@"
                var members = o => Object.keys(o).map(k => k + ':' + typeof o[k]);
                _LiveClient.publish('bridge', JSON.stringify({ live: members(_LiveClient), source: members(_Source) }));");

            // The expected keys give the order in which each page object's members are defined,
            // and every member is a function.
            Assert.Equal(new[] { """["live.client.publish.req","bridge","{\"live\":[\"get_web_port:function\",\"publish:function\",\"subscre:function\",\"desubscre:function\"],\"source\":[\"get_setting:function\",\"register:function\"]}"]""" }, messages);
        }

        [Fact]
        public void GetWebPortReadsTheVariableElseUndefined()
        {
            var page = "var port = _LiveClient.get_web_port(); _LiveClient.publish('port', JSON.stringify({ port: port, type: typeof port }));";

            // For 8080 the page sees a number; for null, JSON.stringify drops the undefined port,
            // so only the type remains.
            Assert.Contains("""["live.client.publish.req","port","{\"port\":8080,\"type\":\"number\"}"]""", Run(page, "8080"));
            Assert.Contains("""["live.client.publish.req","port","{\"type\":\"undefined\"}"]""", Run(page, null));
        }

        [Fact]
        public void PublishSendsNameAndJsonObjectAndRefusesTheRest()
        {
            var messages = Messages(@"
                var refused = [_LiveClient.publish('', '{}'), _LiveClient.publish('evt', '[1]'), _LiveClient.publish('evt', 'not json'), _LiveClient.publish('evt', '{""a"":')];
                _LiveClient.publish('evt', '{""a"":1}');
                _LiveClient.publish('bare');
                _LiveClient.publish('refused', JSON.stringify({ r: refused.map(r => typeof r) }));");

            // The four refused calls (an empty name, an array, text that is not JSON and truncated
            // JSON) send nothing and return undefined; a publish with no data sends just the name.
            Assert.Equal(new[]
            {
                """["live.client.publish.req","evt","{\"a\":1}"]""",
                """["live.client.publish.req","bare"]""",
                """["live.client.publish.req","refused","{\"r\":[\"undefined\",\"undefined\",\"undefined\",\"undefined\"]}"]""",
            }, messages);
        }

        [Fact]
        public void PublishRespReachesEachSubscriberOfThatNameUntilDesubscribed()
        {
            var messages = Messages(@"
                function news(text) { _LiveClient.publish('news', text); _LiveClient.desubscre('news', news); }
                function other(text) { _LiveClient.publish('other', text); }
                _LiveClient.subscre('news', news);
                _LiveClient.subscre('news', news);
                _LiveClient.subscre('other', other);",
                """["live.client.publish.resp","news","{\"n\":1}"]""",
                """["live.client.publish.resp","news","{\"n\":2}"]""",
                """["live.client.publish.resp","other","{\"o\":1}"]""");

            // Though news is subscribed twice, the first news resp yields one publish, and after
            // its handler desubscribes, the n:2 resp yields none; other is unaffected.
            Assert.Equal(new[]
            {
                """["live.client.publish.req","news","{\"n\":1}"]""",
                """["live.client.publish.req","other","{\"o\":1}"]""",
            }, messages);
        }

        [Fact]
        public void SourceCallbacksGetTheirParsedDataOnce()
        {
            var messages = Messages(@"
                var returned = [
                    _Source.get_setting(function (s) { _LiveClient.publish('setting', JSON.stringify(s)); }),
                    _Source.register(5, function () { }),
                    _Source.register('box', function (r) { _LiveClient.publish('registered', JSON.stringify(r)); })];
                _LiveClient.publish('returned', JSON.stringify({ r: returned }));",
                """["executeCallback",2,"{\"c\":\"box\"}"]""",
                """["executeCallback",2,"{\"c\":\"again\"}"]""",
                """["executeCallback",1,"{\"volume\":5}"]""");

            // get_setting takes callback id 1 and register with 'box' id 2, while register with a
            // number returns false and sends nothing. The second executeCallback for id 2 produces
            // nothing, so each callback runs once, and the replies are handled in input order.
            Assert.Equal(new[]
            {
                """["get_setting",1]""",
                """["register",2,"box"]""",
                """["live.client.publish.req","returned","{\"r\":[true,false,true]}"]""",
                """["live.client.publish.req","registered","{\"c\":\"box\"}"]""",
                """["live.client.publish.req","setting","{\"volume\":5}"]""",
            }, messages);
        }

        [Fact]
        public void UncaughtExceptionIsLoggedAtError()
        {
            // The expected text is System.Text.Json's own message for parsing "hello", the same
            // exception the stub throws when it parses that input line.
            var expected = Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse("hello")).Message;

            // An empty page still runs as a renderer, so the process reaches the message loop and
            // reads the bad line.
            var output = Run(string.Empty, null, "hello");

            Assert.Contains(output, line => line.Contains(" ERROR ") && line.Contains(expected));
        }
    }
}
