/*
 * Drives the HUB services end to end against the companion service and the S3 server started by
 * the HUB collection fixture. The tests cover signing in, browsing clients, workflows and document
 * versions, numbering the next version, and publishing and then downloading a document.
 * SignInAsync hands one authentication service to HubService, so HubService's current user follows
 * later logins and logouts. The publish test writes a small .docx, turns it into a Workflow the
 * way the app does, and checks the stored row and the downloaded bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HPACapture.Library;
using TorleVex.Services;
using Xunit;

namespace TorleVex.Tests
{
    /// <summary>
    /// The HUB jobs through the app's own services, joined as ShellViewModel.OnLoggedIn joins
    /// them, against the stand-ins that HubStandIns starts.
    /// </summary>
    [Collection("HUB")]
    public class HubServiceTests
    {
        /// <summary>
        /// Hub id of the seeded workflow that the publish test adds a version to.
        /// </summary>
        private const int MemberEnrollment = 401;

        /// <summary>
        /// Asserts that the login succeeds before HubService is built, so a failed sign-in stops
        /// the test here and not at a later call. Both services use the default options.
        /// </summary>
        private static async Task<(HubAuthenticationService auth, HubService hub)> SignInAsync(string user, string password)
        {
            HubAuthenticationService auth = new HubAuthenticationService(new HubApiOptions());
            Assert.True(await auth.LoginAsync(user, password));
            return (auth, new HubService(new HubApiOptions(), new HubStorageOptions(), auth));
        }

        [Fact]
        public async Task SignIn_KeepsTheUser_AndRefusesAWrongPassword()
        {
            (HubAuthenticationService auth, HubService hub) = await SignInAsync("ada", "ada-pass");
            // HubService reports the signed-in user's id through the shared authentication
            // service.
            Assert.Equal(1, hub.CurrentUserId);

            await auth.LogoutAsync();
            // After logout the same HubService reports no user, so it does not keep its own copy
            // of the id from sign-in.
            Assert.Null(hub.CurrentUserId);

            // A wrong password and an unknown user name both return false without throwing, and
            // neither leaves a user signed in.
            Assert.False(await auth.LoginAsync("ada", "wrong"));
            Assert.False(await auth.LoginAsync("nobody", "ada-pass"));
            Assert.Null(auth.CurrentUserId);
        }

        [Fact]
        public async Task Bootstrapper_ReturnsAtOnce_WhileTheServiceAnswers()
        {
            Task start = LocalServiceBootstrapper.EnsureRunningAsync();
            // The service already answers, so the start task must finish before the five-second
            // delay. WhenAny returns whichever task ends first.
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(5))));
            await start;
        }

        [Fact]
        public async Task Browse_LeavesOutDeletedAndHidden_AndNamesAuthors()
        {
            (_, HubService hub) = await SignInAsync("ada", "ada-pass");

            var clients = await hub.GetAuthorizedClientsAsync();
            // The expected list is exact and ordered, so an extra client or a different order
            // fails the test.
            Assert.Equal(new[] { "Acme Health", "Blue River" }, clients.Select(c => c.Name));

            // clients[0] is the first client in the order checked above.
            var workflows = await hub.GetWorkflowsForClientAsync(clients[0].Id);
            Assert.Equal(new[] { (101, "Claims Intake") }, workflows.Select(w => (w.Id, w.Name)));

            var docs = await hub.GetDocumentInfosForWorkflowAsync(101);
            // Versions come newest first. A version is a yy.MM.dd day stamp plus a three-digit
            // count, so the later day comes first.
            Assert.Equal(new[] { "26.02.10.000", "26.01.05.000" }, docs.Select(d => d.Version));
            // The test expects names for the creator and the publisher, not only ids. The newer
            // version is unpublished and has no publisher name.
            Assert.Equal(("Grace Hopper", false, null), (docs[0].CreatedByName, docs[0].IsPublished.Value, docs[0].PublishedByName));
            Assert.Equal(("Ada Lovelace", true, "Grace Hopper"), (docs[1].CreatedByName, docs[1].IsPublished.Value, docs[1].PublishedByName));
            Assert.Equal(new DateTime(2026, 1, 6, 10, 0, 0), docs[1].PublishedDate);

            // No version of today's yet: the day's count starts at 000.
            Assert.Equal(DateTime.Now.ToString("yy.MM.dd") + ".000", await hub.GetNextVersionAsync(101));
        }

        [Fact]
        public async Task FailedQuery_ThrowsWithTheServiceMessage()
        {
            using HubApiClient api = new HubApiClient(new HubApiOptions());
            // The query goes straight to the service, so the SQLite error text must reach the
            // exception message through PostAsync.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.SelectAsync("SELECT Id FROM NoSuchTable;"));
            Assert.Contains("no such table: NoSuchTable", ex.Message);
        }

        [Fact]
        public async Task Publish_UploadsBothFiles_RecordsTheNextVersion_AndDownloads()
        {
            (_, HubService hub) = await SignInAsync("grace", "grace-pass");
            string docx = WriteDocx();
            Workflow workflow = BuildWorkflow(docx);
            workflow.HubId = MemberEnrollment;

            // The seed holds today's version 004 for this workflow.
            string next = await hub.GetNextVersionAsync(MemberEnrollment);
            Assert.Equal(DateTime.Now.ToString("yy.MM.dd") + ".005", next);
            // Version has no setter, so the private _Version field is set by reflection to the
            // number the service handed out.
            typeof(Workflow).GetField("_Version", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(workflow, next);

            // The first publish of the new version succeeds.
            Assert.True(await hub.PublishWorkflowAsync(workflow, "Ready", -1, false, docx));
            // A second publish with the same version returns false.
            Assert.False(await hub.PublishWorkflowAsync(workflow, "Again", -1, false, docx));
            // A missing document path throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => hub.PublishWorkflowAsync(workflow, "", -1, false, docx + ".missing"));

            // Single also checks that exactly one row has the new version.
            HubDocumentInfo row = (await hub.GetDocumentInfosForWorkflowAsync(MemberEnrollment)).Single(d => d.Version == next);
            // Creator id 2 belongs to the user signed in for this test. Name is the workflow's
            // Name, which BuildWorkflow set to the .docx file name.
            Assert.Equal((2, "Grace Hopper", "Ready", workflow.Name), (row.CreatedById, row.CreatedByName, row.Comments, row.Name));

            // GetTempFileName creates an empty file, so the download has to overwrite a file that
            // already exists.
            string copy = Path.GetTempFileName();
            Assert.True(await hub.DownloadWorkflowDocumentAsync(MemberEnrollment, next, row.Name, copy));
            // Byte equality shows that the stored document comes back unchanged.
            Assert.Equal(File.ReadAllBytes(docx), File.ReadAllBytes(copy));

            // The seeded version has a row but no file in storage.
            string seeded = DateTime.Now.ToString("yy.MM.dd") + ".004";
            Assert.False(await hub.DownloadWorkflowDocumentAsync(MemberEnrollment, seeded, "Member Enrollment.docx", copy));
        }

        // Built as ComplexityViewModel.PublishToHubAsync builds it.
        private static Workflow BuildWorkflow(string docx)
        {
            // Parsing gives the volume, the workflow's own steps, and one list of steps for each
            // function name.
            ParsedWorkflow parsed = WorkflowParser.ParseWordToDtos(docx);
            // Name is the file name, not the document's Title paragraph.
            Workflow workflow = new Workflow { Name = Path.GetFileName(docx), Volume = parsed.Volume };
            // Steps are copied with their review text and colour, so the highlighted run on step
            // 1.1 goes with the workflow.
            foreach (WorkflowStep s in parsed.Steps)
                Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, workflow);
            foreach (var kvp in parsed.Functions)
            {
                // Function.Create sets this workflow as the function's Owner, but the function
                // still has to be added to Functions.
                Function func = Function.Create(workflow);
                func.Name = kvp.Key;
                foreach (WorkflowStep s in kvp.Value)
                    Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, func);
                workflow.Functions.Add(func);
            }
            return workflow;
        }

        private static string WriteDocx()
        {
            // The GUID gives every run its own file.
            string path = Path.Combine(Path.GetTempPath(), $"Enrollment-{Guid.NewGuid():N}.docx");
            using WordprocessingDocument doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            // The layout follows WorkflowParser: a Title-styled paragraph, a Volume line, and two
            // workflow steps, where the second has a highlighted run that becomes its review text.
            // A function with one step comes last. Preserve keeps the trailing space before the
            // highlighted run.
            Body body = new Body(
                new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Title" }), new Run(new Text("Member Enrollment"))),
                new Paragraph(new Run(new Text("Volume: 2"))),
                new Paragraph(new Run(new Text("1 Open the enrollment queue"))),
                new Paragraph(new Run(new Text("1.1 Pick the oldest item ") { Space = SpaceProcessingModeValues.Preserve }),
                    new Run(new RunProperties(new Highlight { Val = HighlightColorValues.Yellow }), new Text("check its date"))),
                new Paragraph(new Run(new Text("Function: Lookup"))),
                new Paragraph(new Run(new Text("1 Search the member"))));
            // The body is attached before the using block disposes the package, which saves it to
            // disk.
            doc.AddMainDocumentPart().Document = new Document(body);
            return path;
        }
    }
}
