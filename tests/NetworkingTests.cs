/*
 * Tests the networking library from outside. Recorder collects Subscription notifications and
 * polls conditions, since sharing and notification run on other threads. The tests then go through
 * SharedDictionary paths, attributes, vectors, patterns and where clauses, and Subscription
 * notifications and property order. They cover sharing between dictionaries on one tcp URL:
 * joining late, passwords, transient entries, disposal and the listener leaving. The remaining
 * tests cover Connection URL parsing and hashing, WorkQueue batching and suspension,
 * GuidCollection list and set operators, and the formatter, binder and Firewall component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MeldaRel.Networking;
using MeldaRel.Networking.Internals;
using Xunit;

namespace MeldaRel.Tests {
    /// <summary>Records a subscription's notifications and waits for them.</summary>
    public class Recorder {
        public readonly List<SubscriptionEventArgs> Events = new List<SubscriptionEventArgs>();
        /// <summary>
        /// Notifications may arrive on another thread, so adding and searching both lock the list.
        /// </summary>
        public void Handler(object sender, SubscriptionEventArgs e) { lock (Events) Events.Add(e); }
        public bool WaitFor(Func<SubscriptionEventArgs, bool> match) {
            return Until(() => { lock (Events) return Events.Any(match); });
        }
        /// <summary>
        /// Checks the condition up to tries times with a 50 ms sleep after each failure, then once
        /// more, and returns that last result. The default of 200 tries waits about 10 s; 600 waits
        /// about 30 s. A timeout therefore fails an Assert.True instead of hanging the test.
        /// </summary>
        public static bool Until(Func<bool> condition, int tries = 200) {
            for (int i = 0; i < tries && !condition(); i++) Thread.Sleep(50);
            return condition();
        }
    }

    public class SharedDictionaryTests {
        private static string[] Paths(object matches) {
            // Pattern lookups return an untyped collection of Dictionary.Entry. The paths are
            // sorted so assertions don't depend on match order.
            return ((IEnumerable)matches).Cast<Dictionary.Entry>().Select(e => e.Path).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void ReadsAndWritesValuesByPath() {
            using (SharedDictionary sd = new SharedDictionary()) {
                sd["/a/b"] = 5;
                Assert.Equal(5, sd["/a/b"]);
                Assert.True(sd.Contains("/a/b"));
                Assert.False(sd.Contains("/a/c"));
                // Reading a missing path throws, while Contains only answers false.
                Assert.Throws<IndexOutOfRangeException>(() => sd["/a/c"]);
            }
        }

        [Fact]
        public void PathsIgnoreCaseSlashesAndStepUp() {
            using (SharedDictionary sd = new SharedDictionary()) {
                // Lookups ignore case, collapse doubled, leading and trailing slashes, and let
                // ".." step up a level. Path.ToString gives the normalised lowercase form.
                sd["/Users/Ann"] = "ann";
                Assert.Equal("ann", sd["users//ann/"]);
                Assert.Equal("ann", sd["/users/bo/../ann"]);
                Assert.Equal("/users/ann", new Dictionary.Path("/a/../USERS/Ann").ToString());
            }
        }

        [Fact]
        public void AttributesAreInheritedFromEveryAncestor() {
            using (SharedDictionary sd = new SharedDictionary()) {
                sd["/a"] = 1;
                sd["/a.colour"] = "red";
                sd["/a/b/c/d"] = 2;
                // An attribute read on a descendant is taken from the nearest ancestor that
                // defines it. Setting blue on /a/b/c overrides red from /a for /a/b/c/d.
                Assert.Equal("red", sd["/a/b/c/d.colour"]);
                Assert.Equal("red", sd["/a/b.colour"]);
                sd["/a/b/c.colour"] = "blue";
                Assert.Equal("blue", sd["/a/b/c/d.colour"]);
                // With no ancestor defining the attribute, the read gives null, unlike a missing
                // value, which throws.
                Assert.Null(sd["/x/y/z.colour"]);
                // The .sender attribute holds the Id of the dictionary that wrote the entry.
                Assert.Equal(sd.Id, sd["/a/b/c/d.sender"]);
            }
        }

        [Fact]
        public void VectorElementsByIndexAndFromTheEnd() {
            using (SharedDictionary sd = new SharedDictionary()) {
                sd["/v#-0"] = "first";
                sd["/v#-0"] = "second";
                sd["/v#-0"] = "third";
                // Each write to "#-0" appends, so three writes give three elements in order.
                // Reading "#-0" gives the last element, and "#1" addresses the second element in
                // place.
                Assert.Equal(3, ((SharedDictionary.Vector)sd["/v"]).Count);
                Assert.Equal("first", sd["/v#0"]);
                Assert.Equal("second", sd["/v#1"]);
                Assert.Equal("third", sd["/v#2"]);
                Assert.Equal("third", sd["/v#-0"]);
                sd["/v#1"] = "changed";
                Assert.Equal("changed", sd["/v#1"]);
                Assert.Equal(1, new Dictionary.Path("/v#1").Index);
                Assert.Equal(12, new Dictionary.Path("/v#12").Index);
                sd["/v#1.colour"] = "red";
                // An attribute set on one element is read back through the vector's own path.
                Assert.Equal("red", sd["/v.colour"]);
            }
        }

        [Fact]
        public void PatternsMatchTheirCharacterClasses() {
            using (SharedDictionary sd = new SharedDictionary()) {
                sd["/x/a"] = 1;
                sd["/x/b/c"] = 2;
                sd["/n/42"] = 3;
                sd["/n/4x"] = 4;
                Guid g = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
                sd["/g/" + g] = 5;
                sd["/g/nope"] = 6;
                // "*" matches any depth below /x. "?" matches one level, so /x/b/c is left out.
                // "^" matches a numeric segment (42 but not 4x), "&" a Guid segment ("nope" is not
                // one), and "b+" yields /x/b/c.
                Assert.Equal(new[] { "/x/a", "/x/b/c" }, Paths(sd["/x/*"]));
                Assert.Equal(new[] { "/x/a" }, Paths(sd["/x/?"]));
                Assert.Equal(new[] { "/n/42" }, Paths(sd["/n/^"]));
                Assert.Equal(new[] { "/g/" + g }, Paths(sd["/g/&"]));
                Assert.Equal(new[] { "/x/b/c" }, Paths(sd["/x/b+"]));
                // Contains with a pattern is true when any entry matches.
                Assert.True(sd.Contains("/x/*"));
                Assert.False(sd.Contains("/y/*"));
            }
        }

        [Fact]
        public void WhereClausesFilterOnValuesAndAttributes() {
            using (SharedDictionary sd = new SharedDictionary()) {
                sd["/x/num"] = 12;
                sd["/x/text"] = "twelve";
                sd["/x/numtext"] = "12.5";
                sd["/x/text.colour"] = "red";
                // Text after "|" filters the matches. "value is numeric" accepts both the int 12
                // and the string "12.5", while "starts with `TW`" matches "twelve", so that
                // comparison ignores case. Literals are quoted in backticks.
                Assert.Equal(new[] { "/x/num", "/x/numtext" }, Paths(sd["/x/*|value is numeric"]));
                Assert.Equal(new[] { "/x/text" }, Paths(sd["/x/*|.colour is defined"]));
                Assert.Equal(new[] { "/x/num", "/x/numtext" }, Paths(sd["/x/*|.colour is not defined"]));
                Assert.Equal(new[] { "/x/text" }, Paths(sd["/x/*|value starts with `TW`"]));
                Assert.Equal(new[] { "/x/text" }, Paths(sd["/x/*|.colour is `red`"]));
                sd["/y/plain"] = "red";
                // /y/plain has the value "red" but no colour attribute, so an attribute clause
                // does not look at the value.
                Assert.False(sd.Contains("/y/*|.colour is `red`"));
                foreach (string clause in new[] { ".colour is defined", "value does not contain exact substring `w`" }) {
                    Dictionary.Path p = new Dictionary.Path("/x/*|" + clause);
                    // A parsed path prints as text that parses back to the same text.
                    Assert.Equal(p.ToString(), new Dictionary.Path(p.ToString()).ToString());
                }
                // An unknown operator is rejected when the path is parsed.
                Assert.Throws<ArgumentException>(() => new Dictionary.Path("/x/*|value frobs"));
            }
        }
    }

    public class SubscriptionTests {
        [Fact]
        public void NotifiesAddChangeAndVectorAppends() {
            using (SharedDictionary sd = new SharedDictionary())
            using (Subscription sub = new Subscription()) {
                Recorder r = new Recorder();
                sub.Notified += r.Handler;
                sub.BeginInit();
                sub.Dictionary = sd;
                sub.Pattern = "/room/*";
                sub.EndInit();
                // The first write to /room/a is reported as Add and the second as Change.
                // /elsewhere falls outside the pattern and is not reported, and the vector append
                // arrives as an Add with HasIndex set.
                sd["/room/a"] = 1;
                sd["/room/a"] = 2;
                sd["/elsewhere"] = 3;
                sd["/room/v#-0"] = "m";
                Assert.True(r.WaitFor(e => e.Reason == SubscriptionNotification.Add && e.HasIndex && "m".Equals(e.Value)));
                Assert.Contains(r.Events, e => e.Reason == SubscriptionNotification.Add && e.Path == "/room/a" && 1.Equals(e.Value));
                Assert.Contains(r.Events, e => e.Reason == SubscriptionNotification.Change && 2.Equals(e.Value));
                Assert.DoesNotContain(r.Events, e => e.Path == "/elsewhere");
            }
        }

        [Fact]
        public void WorksWithPropertiesSetInAnyOrderWithoutInit() {
            using (SharedDictionary sd = new SharedDictionary())
            using (Subscription late = new Subscription())
            using (Subscription plain = new Subscription()) {
                Recorder r1 = new Recorder(), r2 = new Recorder();
                // One subscription is configured inside BeginInit/EndInit and gets its dictionary
                // afterwards. The other has no init at all and gets its dictionary before its
                // pattern. Both must notify.
                late.BeginInit();
                late.Pattern = "/p";
                late.Notified += r1.Handler;
                late.EndInit();
                late.Dictionary = sd;          // as Servo does
                plain.Dictionary = sd;         // as RemoteServo does: no BeginInit
                plain.Pattern = "/p";
                plain.Notified += r2.Handler;
                sd["/p"] = "x";
                Assert.True(r1.WaitFor(e => "x".Equals(e.Value)));
                Assert.True(r2.WaitFor(e => "x".Equals(e.Value)));
            }
        }

        [Fact]
        public void StopsWhileTheDictionaryIsCleared() {
            using (SharedDictionary sd = new SharedDictionary())
            using (Subscription sub = new Subscription()) {
                Recorder r = new Recorder();
                sub.Notified += r.Handler;
                sub.Pattern = "/q";
                sub.Dictionary = sd;
                // While Dictionary is null, the write of 2 is never reported; the write of 3 after
                // reattaching is.
                sub.Dictionary = null;
                sd["/q"] = 2;
                sub.Dictionary = sd;
                sd["/q"] = 3;
                Assert.True(r.WaitFor(e => 3.Equals(e.Value)));
                Assert.DoesNotContain(r.Events, e => 2.Equals(e.Value));
            }
        }
    }

    public class SharingTests {
        private static SharedDictionary Open(string url) {
            SharedDictionary sd = new SharedDictionary();
            sd.Url = url;
            // Url is set before Open.
            sd.Open();
            return sd;
        }

        [Fact]
        public void ChangesReachEveryDictionaryOnTheUrl() {
            string url = "tcp://localhost:sharing-test-" + Guid.NewGuid().ToString("N");
            // server opens the URL first, and a and b join it.
            using (SharedDictionary server = Open(url))
            using (SharedDictionary a = Open(url))
            using (SharedDictionary b = Open(url))
            using (Subscription sub = new Subscription()) {
                Recorder r = new Recorder();
                sub.Notified += r.Handler;
                sub.Pattern = "/chat/*";
                sub.Dictionary = b;
                a["/chat/line#-0"] = "hi";
                a["/chat/topic"] = "news";
                a["/chat/topic.colour"] = "green";
                server["/chat/topic"] = "weather";
                // Writes from a reach b's subscription, and the server's overwrite of the topic
                // reaches both a and b.
                Assert.True(r.WaitFor(e => "weather".Equals(e.Value)));
                Assert.True(r.WaitFor(e => e.HasIndex && "hi".Equals(e.Value)));
                Assert.True(Recorder.Until(() => "weather".Equals(a["/chat/topic"])));
                Assert.True(Recorder.Until(() => "green".Equals(b["/chat/topic.colour"])));
                // The line a appended is held by the server as element 0 of /chat/line.
                Assert.True(Recorder.Until(() => server.Contains("/chat/line") && "hi".Equals(server["/chat/line#0"])));
            }
        }

        [Fact]
        public void LateJoinerGetsTheContentsAndWrongPasswordGetsNothing() {
            string name = "late-test-" + Guid.NewGuid().ToString("N");
            using (SharedDictionary server = Open("tcp://secret@localhost:" + name)) {
                server["/kept"] = "value";
                server["/kept.colour"] = "red";
                server["/list#-0"] = 1;
                string password;
                // ParseUrl gives the numeric port for the named port, with the password dropped
                // from the URL.
                int port = TcpConnection.ParseUrl("tcp://localhost:" + name, out password).Port;
                for (int i = 0; i < 20; i++)    // clients that leave at once
                    using (TcpClient gone = new TcpClient()) {
                        // A linger time of zero resets each connection on close. The listener must
                        // keep serving after twenty abrupt disconnects.
                        gone.LingerState = new LingerOption(true, 0);
                        gone.Connect(IPAddress.Loopback, port);
                    }
                using (TcpClient raw = new TcpClient()) {   // a version message too short to hold an id
                    raw.Connect(IPAddress.Loopback, port);
                    raw.ReceiveTimeout = 10000;
                    raw.GetStream().Write(BitConverter.GetBytes(4 | (7 << 28)), 0, 4);
                    raw.GetStream().Write(new byte[4], 0, 4);
                    // Read returns 0 only when the server closes the connection, so the loop ends
                    // once the malformed message is dropped. ReceiveTimeout limits the wait to 10
                    // s, after which Read throws.
                    while (raw.GetStream().Read(new byte[4096], 0, 4096) > 0) { }
                }
                using (SharedDictionary late = new SharedDictionary()) {
                    // A value written locally before joining is replaced by the server's on Open:
                    // blue becomes red.
                    late["/kept.colour"] = "blue";
                    Assert.Equal("blue", late["/kept.colour"]);
                    late.Url = "tcp://secret@localhost:" + name;
                    late.Open();
                    Assert.Equal("value", late["/kept"]);
                    Assert.Equal("red", late["/kept.colour"]);
                    Assert.Equal(1, late["/list#0"]);
                    // The joiner keeps the original writer's Id as the sender of the list.
                    Assert.Equal(server.Id, late["/list.sender"]);
                }
                using (SharedDictionary wrong = Open("tcp://guess@localhost:" + name)) {
                    Assert.False(wrong.Contains("/kept"));
                    wrong["/intruder"] = 1;
                    // Half a second for the intruder's write to arrive, if it were going to.
                    Thread.Sleep(500);
                    Assert.False(server.Contains("/intruder"));
                }
            }
        }

        [Fact]
        public void TransientEntriesGoWithTheirDictionary() {
            string url = "tcp://localhost:transient-test-" + Guid.NewGuid().ToString("N");
            using (SharedDictionary server = Open(url))
            using (SharedDictionary stays = Open(url)) {
                SharedDictionary leaves = Open(url);
                leaves["/people/bo"] = "Bo";
                // Setting .transient to the writer's Id ties the entry to that dictionary. When it
                // is disposed, the entry and its children vanish everywhere, while the untagged
                // /people/ann stays.
                leaves["/people/bo.transient"] = leaves.Id;
                leaves["/people/bo/status"] = "here";
                leaves["/people/ann"] = "Ann";
                Assert.True(Recorder.Until(() => stays.Contains("/people/bo/status")));
                leaves.Dispose();
                Assert.True(Recorder.Until(() => !stays.Contains("/people/bo") && !server.Contains("/people/bo/status")));
                Assert.Equal("Ann", stays["/people/ann"]);
            }
        }

        [Fact]
        public void ChangesSetJustBeforeDisposeReachTheOthers() {
            string url = "tcp://localhost:dispose-test-" + Guid.NewGuid().ToString("N");
            using (SharedDictionary server = Open(url)) {
                SharedDictionary leaves = Open(url);
                // All five writes made right before Dispose still reach the server.
                for (int i = 1; i <= 5; i++) leaves["/k" + i] = i;
                leaves.Dispose();
                Assert.True(Recorder.Until(() => Enumerable.Range(1, 5).All(i => server.Contains("/k" + i))));
            }
        }

        [Fact]
        public void UrlNamingThisMachineListensThenConnects() {
            // The URL names this machine by host name instead of localhost, and the two
            // dictionaries must still share.
            string url = "tcp://" + Dns.GetHostName() + ":hostname-test-" + Guid.NewGuid().ToString("N");
            using (SharedDictionary first = Open(url))
            using (SharedDictionary next = Open(url)) {
                next["/x"] = 1;
                Assert.True(Recorder.Until(() => first.Contains("/x")));
            }
        }

        [Fact]
        public void WhenTheListenerLeavesTheOthersShareOn() {
            string name = "leave-test-" + Guid.NewGuid().ToString("N");
            // The listener is not in a using block because it is disposed midway. a and b must
            // then keep sharing, and /after is rewritten on each poll.
            SharedDictionary listener = Open("tcp://localhost:" + name);
            using (SharedDictionary a = Open("tcp://localhost:" + name))
            using (SharedDictionary b = Open("tcp://localhost:" + name)) {
                a["/before"] = 1;
                Assert.True(Recorder.Until(() => b.Contains("/before")));
                listener.Dispose();
                // one of them listens after the retry, at most RETRY_TIMER_DELAY later
                Assert.True(Recorder.Until(() => { a["/after"] = 2; return b.Contains("/after"); }, 600));
                // Contents written before the listener left survive on both.
                Assert.Equal(1, a["/before"]);
                Assert.Equal(1, b["/before"]);
                using (SharedDictionary wrong = Open("tcp://guess@localhost:" + name))
                    Assert.False(wrong.Contains("/before"));
            }
        }

        [Fact]
        public void ListenerAndClientsJoinAndLeaveTogether() {
            string url = "tcp://localhost:together-test-" + Guid.NewGuid().ToString("N");
            // The listener opens and writes first. Three dictionaries then open concurrently and
            // must all see /kept, and all four are disposed concurrently.
            SharedDictionary listener = Open(url);
            listener["/kept"] = "value";
            SharedDictionary[] all = new SharedDictionary[4];
            all[3] = listener;
            Parallel.For(0, 3, i => all[i] = Open(url));
            Assert.All(all, d => Assert.Equal("value", d["/kept"]));
            Parallel.ForEach(all, d => d.Dispose());
        }
    }

    public class ConnectionTests {
        [Fact]
        public void ProtocolTableHandsBackTcpConnections() {
            Guid id = Guid.NewGuid();
            // GetConnection picks the class by scheme: both tcp and gt give a TcpConnection, which
            // starts Closed.
            using (Connection c = Connection.GetConnection("tcp://localhost:1234", id)) {
                Assert.IsType<TcpConnection>(c);
                Assert.Equal(id, c.Id);
                Assert.Equal(ConnectionStatus.Closed, c.Status);
            }
            using (Connection c = Connection.GetConnection("gt://localhost:1234", id))
                Assert.IsType<TcpConnection>(c);
            // A null URL, a URL without a scheme and an unknown scheme fail with three different
            // exceptions.
            Assert.Throws<ArgumentNullException>(() => Connection.GetConnection(null, id));
            Assert.Throws<ArgumentException>(() => Connection.GetConnection("localhost", id));
            Assert.Throws<NotSupportedException>(() => Connection.GetConnection("udp://localhost:1", id));
        }

        [Fact]
        public void UrlHelpersHandlePasswordsAndNamedPorts() {
            string password;
            // The text before @ is the password, localhost resolves to Connection.LocalHost, and a
            // numeric port is used as written.
            IPEndPoint ep = TcpConnection.ParseUrl("tcp://pass@localhost:6113", out password);
            Assert.Equal("pass", password);
            Assert.Equal(Connection.LocalHost, ep.Address);
            Assert.Equal(6113, ep.Port);
            int named = TcpConnection.ParseUrl("tcp://localhost: Demo ", out password).Port;
            // A named port is trimmed and lowercased, then hashed. Its low 15 bits are kept and
            // bit 15 is set, so named ports fall in 32768–65535. With no @ the password is empty.
            Assert.Equal(0x8000 | (Connection.HashString("demo") & 0x7fff), named);
            Assert.Equal("", password);
            Assert.Equal(named, TcpConnection.ParseUrl("tcp://127.0.0.1:demo", out password).Port);
            // NumericalizeUrl replaces the host with LocalHost and a named port with its number,
            // keeping the password.
            Assert.Equal("tcp://" + Connection.LocalHost + ":6113", TcpConnection.NumericalizeUrl("tcp://localhost:6113"));
            Assert.Equal("tcp://pw@" + Connection.LocalHost + ":" + named, TcpConnection.NumericalizeUrl("tcp://pw@localhost:demo"));
            Assert.EndsWith(":6113", TcpConnection.FormatUrl(new IPEndPoint(IPAddress.Loopback, 6113), "a@b"));
            // FormatUrl drops the @ from the password: "a@b" becomes "ab".
            Assert.StartsWith("tcp://ab@", TcpConnection.FormatUrl(new IPEndPoint(IPAddress.Loopback, 6113), "a@b"));
            Assert.Throws<ArgumentException>(() => TcpConnection.ParseUrl("http://localhost:80", out password));
        }

        [Fact]
        public void HashStringAndRandomBytesAreStable() {
            // null and "" both hash to 0. The hash is repeatable, differs for "abc" and "abd", and
            // stays non-negative even for a 100-character string.
            Assert.Equal(0, Connection.HashString(null));
            Assert.Equal(0, Connection.HashString(""));
            Assert.Equal(Connection.HashString("abc"), Connection.HashString("abc"));
            Assert.NotEqual(Connection.HashString("abc"), Connection.HashString("abd"));
            Assert.True(Connection.HashString(new string('z', 100)) >= 0);
            byte[] a = new byte[16], b = new byte[16], c = new byte[16];
            Connection.GetRandomBytes(5, a);
            Connection.GetRandomBytes(-5, b);
            Connection.GetRandomBytes(6, c);
            // GetRandomBytes gives the same bytes for 5 and -5 and different bytes for 6.
            Assert.Equal(a, b);
            Assert.NotEqual(a, c);
        }
    }

    public class WorkQueueTests {
        [Fact]
        public void DeliversBatchesAndHoldsThemWhileSuspended() {
            using (WorkQueue q = new WorkQueue()) {
                List<object> got = new List<object>();
                q.ItemQueued += (s, e) => {
                    lock (got) got.AddRange(e.DequeuedObjects);
                    if (e.DequeuedObjects.Contains("boom")) throw new InvalidOperationException();
                };
                // Suspensions are counted per key: resuming "inner" alone delivers nothing while
                // "outer" still holds the queue.
                q.Suspend("outer");
                q.Suspend("inner");
                q.Enqueue("a");
                q.Enqueue("b", 7);
                // Enqueuing with key 7 again replaces the earlier item in place, leaving two
                // queued items.
                q.Enqueue("c", 7);   // replaces "b"
                q.Resume("inner");
                Thread.Sleep(200);
                Assert.Empty(got);
                Assert.Equal(2, q.Count);
                q.Resume("outer");
                Assert.True(Recorder.Until(() => { lock (got) return got.Count == 2; }));
                // After the last suspension ends, the items arrive in queue order.
                Assert.Equal(new object[] { "a", "c" }, got);
                q.Suspend(null);
                q.Enqueue("d");
                // Flush delivers the queued item on the calling thread even while suspended, so
                // "d" is there as soon as Flush returns.
                q.Flush();
                Assert.Equal("d", got.Last());
                q.Enqueue("boom");
                // An exception thrown by the handler comes out of Flush.
                Assert.Throws<InvalidOperationException>(() => q.Flush());
                q.Resume(null);
                q.Enqueue("e");
                // Resume(null) ends the Suspend(null), and delivery picks up again.
                Assert.True(Recorder.Until(() => { lock (got) return got.Contains("e"); }));
            }
        }
    }

    public class GuidCollectionTests {
        private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

        [Fact]
        public void ListOperationsAndRanges() {
            GuidCollection g = new GuidCollection();
            g.Add(A);
            g.Add(C);
            g.Insert(1, B);
            Assert.Equal(new[] { A, B, C }, g.ToArray());
            // Passes if Add(A, true) returns a negative number or leaves Count at 3, so with true
            // a second A is not added.
            Assert.Equal(-1, g.Add(A, true) < 0 ? -1 : g.Count == 3 ? -1 : 0);
            // InsertRange accepts duplicates. Remove(C, true) then takes out every C, not just the
            // first.
            g.InsertRange(1, new[] { C, C });
            Assert.Equal(new[] { A, C, C, B, C }, g.ToArray());
            Assert.Equal(new[] { C, B }, g.GetRange(2, 2).ToArray());
            g.Remove(C, true);
            Assert.Equal(new[] { A, B }, g.ToArray());
            // A range running past the end throws.
            Assert.Throws<ArgumentException>(() => g.GetRange(1, 5));
            GuidCollection ro = g.ReadOnly();
            Assert.True(ro.IsReadOnly);
            Assert.Throws<NotSupportedException>(() => ro.Add(C));
            g.Add(C);
            // The read-only view rejects writes but reflects later changes to the collection it
            // wraps.
            Assert.Equal(3, ro.Count);
        }

        [Fact]
        public void SetOperators() {
            GuidCollection ab = new GuidCollection(new[] { A, B }), bc = new GuidCollection(new[] { B, C });
            // + and | give the union in first-seen order, & the intersection, - the difference and
            // ^ the symmetric difference.
            Assert.Equal(new[] { A, B, C }, (ab + bc).ToArray());
            Assert.Equal(new[] { A, B, C }, (ab | bc).ToArray());
            Assert.Equal(new[] { B }, (ab & bc).ToArray());
            Assert.Equal(new[] { A }, (ab - bc).ToArray());
            Assert.Equal(new[] { A, C }, (ab ^ bc).ToArray());
            Assert.Equal(new[] { B }, (ab * bc).ToArray());
            // * gives the intersection, except that with an empty right side it returns the left
            // unchanged. - with null on the right also returns the left unchanged.
            Assert.Equal(new[] { A, B }, (ab * new GuidCollection()).ToArray());
            Assert.Equal(new[] { A, B }, (ab - null).ToArray());
        }
    }

    public class FormatterAndFirewallTests {
        [Fact]
        public void FormatterRoundTripsSerializableValues() {
            ComAwareBinaryFormatter f = new ComAwareBinaryFormatter();
            byte[] data = f.Serialize(new Dictionary.Vector(1, "two", 3.0));
            // The serialised Vector starts with a 0 byte, and null serialises to null.
            Assert.Equal(0, data[0]);
            Dictionary.Vector v = (Dictionary.Vector)f.Deserialize(data);
            Assert.Equal("two", v[1]);
            Assert.Null(f.Serialize(null));
            Type proxy = new ProxyingBinder().BindToType(typeof(int).Assembly.FullName, "No.Such.Type");
            // For a type name it cannot find, the binder returns a type derived from ProxiedObject
            // instead of failing.
            Assert.True(typeof(ProxiedObject).IsAssignableFrom(proxy));
        }

        [Fact]
        public void FirewallReportsFailureWhereThereIsNoWindowsFirewall() {
            using (Firewall fw = new Firewall()) {
                fw.BeginInit();
                fw.Description = "test";
                fw.Port = 6113;
                fw.Protocol = System.Net.Sockets.ProtocolType.Udp;
                fw.Enabled = true;
                fw.EndInit();
                // Waits for ConfigurationFailedMessage to leave its initial text, then expects
                // configuration to have failed.
                Assert.True(Recorder.Until(() => fw.ConfigurationFailedMessage != "The current application is presently not using the firewall."));
                Assert.True(fw.ConfigurationFailed);
                Assert.Equal(6113, fw.Port);
                Assert.Throws<ArgumentOutOfRangeException>(() => fw.Port = 70000);
                Assert.Throws<ArgumentException>(() => fw.Protocol = System.Net.Sockets.ProtocolType.Icmp);
                // An out-of-range port and an unsupported protocol are both rejected, and Port
                // keeps its earlier value.
                Assert.Equal(6113, fw.Port);
            }
        }
    }
}
