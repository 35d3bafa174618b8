/*
 * Calls SyncService.ProcessFile directly, with delegates in place of the network, the status
 * report and the skip notice. The network delegate records each route and body and then returns
 * server(route), or lets it throw. Each test sets server to the answer it needs and checks the
 * recorded lists and the Checkpoint afterwards. Xunit makes a new instance for each test, so the
 * lists start empty each time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Brivelix.Sync.Tests
{
    /// <summary>
    /// The rules of SyncService.ProcessFile, with the server's answers made here.
    /// </summary>
    public class ProcessFileTests
    {
        /// <summary>
        /// The file is passed as the lower-case Path, but results are read under the upper-case
        /// Source, so these tests expect the checkpoint to match paths regardless of case.
        /// </summary>
        const string Path = @"C:\ERP\produtos.txt", Source = @"C:\ERP\PRODUTOS.TXT";
        /// <summary>
        /// Three products with a trailing newline; Digest is its SHA-256 in the hex form of
        /// Store.Hex.
        /// </summary>
        static readonly byte[] File = Encoding.UTF8.GetBytes("1;Arroz\n2;Feijão\n3;Café\n");
        static readonly string Digest = Hash(File);

        readonly List<string> routes = new List<string>(), reports = new List<string>();
        readonly List<object> bodies = new List<object>();
        readonly List<bool> skips = new List<bool>();
        /// <summary>
        /// Set by each test; throwing an ApiError here stands for a server refusal.
        /// </summary>
        Func<string, Dictionary<string, object>> server;

        static string Hash(byte[] bytes) { using (SHA256 hash = SHA256.Create()) return Store.Hex(hash.ComputeHash(bytes)); }

        static Dictionary<string, object> Answer(string digest, object count, string lastSuccess = null)
        {
            return new Dictionary<string, object> { { "digest", digest }, { "count", count }, { "lastSuccess", lastSuccess } };
        }

        void Process(Checkpoint state, byte[] bytes, string path = Path)
        {
            SyncService.ProcessFile(bytes, state, delegate { },
                delegate(string route, object body) { routes.Add(route); bodies.Add(body); return server(route); },
                delegate(string message, string success) { reports.Add(message); },
                "produtos.txt", delegate(bool rejected) { skips.Add(rejected); }, path);
        }

        /// <summary>
        /// Request bodies are anonymous objects, so the operation id is read through reflection.
        /// </summary>
        static string Operation(object body) { return (string)body.GetType().GetProperty("operation").GetValue(body); }

        [Fact]
        public void NewFileIsUploadedAndConfirmedThenUnchangedContentIsSkipped()
        {
            var state = new Checkpoint();
            server = route => Answer(Digest, 3);
            // The server confirms the same digest with 3 products, so the file counts as confirmed
            // and no upload stays pending.
            Process(state, File);
            Assert.Equal(new[] { "load" }, routes);
            Assert.Equal(new[] { "Carga concluída. 3 produtos." }, reports);
            Assert.Equal(Digest, state.For(Source).Confirmed);
            Assert.Null(state.Pending);

            // Unchanged content sends no request; the skip is recorded as false, meaning not a
            // rejection.
            Process(state, File);
            Assert.Equal(new[] { "load" }, routes);
            Assert.Equal(new[] { false }, skips);
        }

        [Fact]
        public void InvalidProductFileIsSkippedUntilItChangesWhileOtherErrorsKeepTheUploadPending()
        {
            var state = new Checkpoint();
            // A 422 with INVALID_PRODUCT_FILE marks this content as rejected instead of leaving it
            // pending.
            server = route => { throw new ApiError(422, "Arquivo inválido.", "INVALID_PRODUCT_FILE"); };
            Process(state, File);
            Assert.Equal(new[] { "Arquivo inválido." }, reports);
            Assert.Equal(Digest, state.For(Source).Rejected);
            Assert.Null(state.Pending);

            // The same rejected content is skipped with true and sends nothing, so routes keeps
            // one entry.
            Process(state, File);
            Assert.Equal(new[] { true }, skips);
            Assert.Single(routes);

            byte[] changed = Encoding.UTF8.GetBytes("1;Arroz\n");
            // A 500 is not a rejection: the error propagates, the changed content stays pending
            // under its own hash and source, and the earlier rejection is cleared.
            server = route => { throw new ApiError(500, "Erro interno.", null); };
            Assert.Throws<ApiError>(() => Process(state, changed));
            Assert.Equal(2, routes.Count);
            Assert.Equal(Hash(changed), state.Pending);
            Assert.Equal(Source, state.PendingSource);
            Assert.Null(state.For(Source).Rejected);
        }

        [Fact]
        public void InterruptedUploadIsCreditedWhenTheServerHoldsIt()
        {
            // Pending content with an operation id stands for an upload that stopped before the
            // server's answer arrived.
            var state = new Checkpoint { Pending = Digest, PendingSource = Source, Operation = "op-1", Files = new Dictionary<string, FileResult>() };
            // The contact answer holds the pending digest, so the upload is credited without a
            // load.
            server = route => Answer(Digest, 3, "01/12/2026 10:00");
            Process(state, File);
            Assert.Equal(new[] { "contact" }, routes);
            Assert.Equal(new[] { "Carga concluída. 3 produtos." }, reports);
            Assert.Equal(Digest, state.For(Source).Confirmed);
            Assert.Null(state.Pending);
        }

        [Fact]
        public void InterruptedUploadIsResentUnderTheSameOperation()
        {
            var state = new Checkpoint { Pending = Digest, PendingSource = Source, Operation = "op-1", Files = new Dictionary<string, FileResult>() };
            // A contact answer with no digest and count 0 shows the server lacks the file, so a
            // load follows.
            server = route => route == "contact" ? Answer(null, 0) : Answer(Digest, 3);
            Process(state, File);
            Assert.Equal(new[] { "contact", "load" }, routes);
            // bodies[1] is the load body; it reuses op-1 instead of a new operation id.
            Assert.Equal("op-1", Operation(bodies[1]));
            Assert.Equal(Digest, state.For(Source).Confirmed);
        }

        [Fact]
        public void OldSingleFileCheckpointIsMigratedUnderItsPath()
        {
            // A checkpoint with only Confirmed set and no Files map is in the older single-file
            // form.
            var state = new Checkpoint { Confirmed = Digest };
            Process(state, File);
            // The migrated digest matches the file, so nothing is sent and the entry now sits in
            // Files under Source.
            Assert.Empty(routes);
            Assert.Equal(new[] { false }, skips);
            Assert.Equal(Digest, state.Files[Source].Confirmed);
        }
    }
}
