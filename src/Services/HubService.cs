/*
 * Reads client, workflow and document metadata from a hub database through SQL sent via
 * HubApiClient, and moves workflow files to and from S3. The query methods open their own client
 * and turn rows of string dictionaries into info objects. Publishing follows a fixed order:
 * UploadWorkflowArtifactsAsync writes a temporary .hpac and uploads it with the given .docx under
 * RobotDocumentation/{HubId}/{Version}/. InsertCaptureDocumentRecordAsync then checks that both
 * keys exist in S3 and that the version is new before inserting the CaptureDocuments row.
 * Downloads rebuild the same key from the sanitized name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace TorleVex.Services
{
	public sealed class HubService
	{
		private readonly HubApiOptions _options;
		private readonly HubStorageOptions _storage;
		/// <summary>
		/// Optional. When it is null, CurrentUserId is null and publishing falls back to user id
		/// -1.
		/// </summary>
		private readonly IHubUserContext _userContext;

		/// <summary>
		/// Null options and storage settings are replaced with defaults, so the service can be
		/// built with no arguments.
		/// </summary>
		public HubService(HubApiOptions options = null, HubStorageOptions storage = null, IHubUserContext userContext = null)
		{
			_options = options ?? new HubApiOptions();
			_storage = storage ?? new HubStorageOptions();
			_userContext = userContext;
		}

		public int? CurrentUserId
		{
			get
			{
				return _userContext?.CurrentUserId;
			}
		}

		/// <summary>
		/// Returns clients that are not deleted and have at least one non-hidden delivery workflow.
		/// A null row set gives an empty list rather than an error.
		/// </summary>
		public async Task<IReadOnlyList<HubClientInfo>> GetAuthorizedClientsAsync()
		{
			List<HubClientInfo> result = new List<HubClientInfo>();
			using (HubApiClient api = new HubApiClient(_options))
			{
				string sql = @"SELECT Id, Name FROM Clients WITH (NOLOCK) WHERE IsDeleted=0 AND (SELECT COUNT(1) FROM DeliveryWorkflows WITH (NOLOCK) WHERE DeliveryWorkflows.ClientId=Clients.Id AND DeliveryWorkflows.IsHidden=0) > 0 ORDER BY Name ASC;";
				List<Dictionary<string, string>> rows = await api.SelectAsync(sql).ConfigureAwait(false);
				if (rows == null)
				{
					return result;
				}
				foreach(Dictionary<string, string> r in rows)
				{
					if(r == null)
					{
						continue;
					}
					// Rows with a missing, non-numeric or non-positive Id are dropped, and a
					// missing Name becomes an empty string.
					string idStr = null;
					if (!r.TryGetValue("Id", out idStr))
					{
						continue;
					}
					int id = 0;
					if(!Int32.TryParse(idStr, out id) || id <= 0)
					{
						continue;
					}
					string name = null;
					r.TryGetValue("Name", out name);
					result.Add(new HubClientInfo
					{
						Id = id,
						Name = name ?? string.Empty
					});
				}
				return result;
			}
		}

		/// <summary>
		/// Selects WorkflowId aliased as Id, so the same Id/Name parsing as the client list
		/// applies. Hidden workflows and those with Status 5 are left out.
		/// </summary>
		public async Task<IReadOnlyList<HubWorkflowInfo>> GetWorkflowsForClientAsync(int clientId)
		{
			List<HubWorkflowInfo> result = new List<HubWorkflowInfo>();
			using (HubApiClient api = new HubApiClient(_options))
			{
				string sql = "SELECT WorkflowId AS Id, Name FROM DeliveryWorkflows WITH (NOLOCK) " + $"WHERE IsHidden=0 AND Status != 5 AND ClientId={clientId} ORDER BY Name ASC;";
				List<Dictionary<string, string>> rows = await api.SelectAsync(sql).ConfigureAwait(false);
				if(rows == null)
				{
					return result;
				}
				foreach(Dictionary<string, string> r in rows)
				{
					if(r == null)
					{
						continue;
					}
					string idStr = null;
					if(!r.TryGetValue("Id", out idStr))
					{
						continue;
					}
					int id = 0;
					if(!Int32.TryParse(idStr, out id) || id <= 0)
					{
						continue;
					}
					string name = null;
					r.TryGetValue("Name", out name);
					result.Add(new HubWorkflowInfo
					{
						Id = id,
						Name = name ?? string.Empty
					});
				}
				return result;
			}
		}

		/// <summary>
		/// Loads every document version for a workflow, newest first. A second step resolves
		/// creator and publisher ids to names through one shared set of ids.
		/// </summary>
		public async Task<IReadOnlyList<HubDocumentInfo>> GetDocumentInfosForWorkflowAsync(int hubWorkflowId)
		{
			List<HubDocumentInfo> result = new List<HubDocumentInfo>();

			string docsSql = @"SELECT Name, Version, CreatedDate, IsPublished, Comments, CreatedBy, PublishedDate, PublishedBy FROM CaptureDocuments WITH (NOLOCK) " + $"WHERE RobotId = {hubWorkflowId} " + "ORDER BY CreatedDate DESC;";

			using (HubApiClient api = new HubApiClient(_options))
			{
				List<Dictionary<string, string>> docsRows = await api.SelectAsync(docsSql).ConfigureAwait(false);
				if(docsRows == null)
				{
					return result;
				}

				HashSet<int> authorIds = new HashSet<int>();

				foreach (Dictionary<string, string> r in docsRows)
				{
					if (r == null)
					{
						continue;
					}
					string name = null;
					r.TryGetValue("Name", out name);
					string version = null;
					r.TryGetValue("Version", out version);
					string createdRaw = null;
					r.TryGetValue("CreatedDate", out createdRaw);
					string publishedRaw = null;
					r.TryGetValue("IsPublished", out publishedRaw);
					string comments = null;
					r.TryGetValue("Comments", out comments);
					string createdByRaw = null;
					r.TryGetValue("CreatedBy", out createdByRaw);
					string publishedDateRaw = null;
					r.TryGetValue("PublishedDate", out publishedDateRaw);
					string publishedByRaw = null;
					r.TryGetValue("PublishedBy", out publishedByRaw);

					// Rows without a Version are dropped before their author ids are collected, so
					// those authors are never looked up.
					if (string.IsNullOrWhiteSpace(version))
					{
						continue;
					}

					int? createdById = null;
					int cb;
					// Only positive ids are kept. The HashSet holds each id once, so an author who
					// both created and published a document is queried once.
					if (int.TryParse(createdByRaw, out cb) && cb > 0)
					{
						createdById = cb;
						authorIds.Add(cb);
					}

					int? publishedById = null;
					int pb;
					if (int.TryParse(publishedByRaw, out pb) && pb > 0)
					{
						publishedById = pb;
						authorIds.Add(pb);
					}

					HubDocumentInfo info = new HubDocumentInfo
					{
						Name = name ?? string.Empty,
						Version = version ?? string.Empty,
						CreatedDate = DateTime.TryParse(createdRaw, out var dt) ? dt : default,
						IsPublished = string.Equals(publishedRaw, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(publishedRaw, "true", StringComparison.OrdinalIgnoreCase),
						Comments = comments,
						CreatedById = createdById,
						PublishedDate = DateTime.TryParse(publishedDateRaw, out var pdt) ? pdt : null,
						PublishedById = publishedById
					};
					result.Add(info);
				}
				// Returning early skips the author query when no rows were kept.
				if (result.Count == 0)
				{
					return result;
				}

				// Resolve author names safely
				if (authorIds.Count > 0)
				{
					// Ids missing from the returned map leave CreatedByName and PublishedByName
					// unset on those documents.
					Dictionary<int, string> idToName = await TryResolveAuthorsSafeAsync(authorIds).ConfigureAwait(false);
					foreach (HubDocumentInfo info in result)
					{
						string cbName;
						if (info.CreatedById.HasValue && idToName.TryGetValue(info.CreatedById.Value, out cbName))
						{
							info.CreatedByName = cbName;
						}
						string pbName;
						if (info.PublishedById.HasValue && idToName.TryGetValue(info.PublishedById.Value, out pbName))
						{
							info.PublishedByName = pbName;
						}
					}
				}
				return result;
			}
		}

		// Checks if an exception (or its inner exceptions) is the known JSON type mismatch.
		private static bool LooksLikeArrayVsObjectError(Exception ex)
		{
			// Walks the whole InnerException chain, and both phrases must appear in the same
			// message to match.
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				string m = e.Message ?? string.Empty;
				if (m.IndexOf("Cannot deserialize the current JSON object", StringComparison.OrdinalIgnoreCase) >= 0 && m.IndexOf("because the type requires a JSON array", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		/// Resolves Users.Id -> Users.Name in chunks; a chunk that hits the known JSON shape mismatch is skipped.
		/// IDs that could not be resolved are left out of the mapping (callers show the ID as fallback).
		private async Task<Dictionary<int, string>> TryResolveAuthorsSafeAsync(HashSet<int> authorIds)
		{
			Dictionary<int, string> result = new Dictionary<int, string>();
			if (authorIds == null || authorIds.Count == 0)
			{
				return result;
			}

			using (HubApiClient api = new HubApiClient(_options))
			{
				// Ids are sent in slices of at most 900 per IN list. For example, 2000 ids give
				// queries of 900, 900 and 200 with i at 0, 900 and 1800.
				List<int> pending = new List<int>(authorIds);
				int i = 0;
				while (i < pending.Count)
				{
					List<int> slice = pending.GetRange(i, Math.Min(900, pending.Count - i));
					string inList = string.Join(",", slice);
					string usersSql = "SELECT Id, Name FROM Users WITH (NOLOCK) WHERE Id IN (" + inList + ");";

					List<Dictionary<string, string>> rows = null;
					// Only the array-versus-object JSON error is swallowed, which leaves that
					// slice unresolved. Any other exception propagates and ends the whole lookup.
					try
					{
						rows = await api.SelectAsync(usersSql).ConfigureAwait(false);
					}
					catch (Exception ex) when (LooksLikeArrayVsObjectError(ex))
					{
						rows = null;
					}
					// A null response moves on by one slice without retrying.
					if (rows == null)
					{
						i += 900;
						continue;
					}
					foreach(Dictionary<string, string> r in rows)
					{
						if(r == null)
						{
							continue;
						}
						string idStr = null;
						if(!r.TryGetValue("Id", out idStr))
						{
							continue;
						}
						int id = 0;
						// Unlike the list methods, non-positive ids are not filtered here. A later
						// row with the same Id overwrites the earlier name.
						if(!int.TryParse(idStr, out id))
						{
							continue;
						}
						string displayName = null;
						r.TryGetValue("Name", out displayName);
						result[id] = displayName ?? string.Empty;
					}
					i += 900;
				}
				return result;
			}
		}

		/// <summary>
		/// Downloads RobotDocumentation/{workflowId}/{version}/{sanitized name}.docx to
		/// destinationPath. Bad arguments throw, but any failure during the download, including a
		/// missing key, returns false.
		/// </summary>
		public async Task<bool> DownloadWorkflowDocumentAsync(int hubWorkflowId, string version, string name, string destinationPath)
		{
			if(hubWorkflowId <= 0)
			{
				throw new ArgumentOutOfRangeException("hubWorkflowId");
			}
			if(string.IsNullOrWhiteSpace(version))
			{
				throw new ArgumentNullException("version");
			}
			if(string.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentNullException("name");
			}
			if(string.IsNullOrWhiteSpace(destinationPath))
			{
				throw new ArgumentNullException("destinationPath");
			}
			// The name must sanitize the same way it did on upload, or the key will not match the
			// stored object.
			string safeName = SanitizeFileName(name);
			string key = $"RobotDocumentation/{hubWorkflowId}/{version}/{safeName}.docx";

			using(IAmazonS3 s3 = CreateS3Client())
			{
				TransferUtility transfer = new TransferUtility(s3);
				try
				{
					await transfer.DownloadAsync(destinationPath, _storage.BucketName, key).ConfigureAwait(false);
					return true;
				}
				catch { return false; }
			}
		}

		/// Gets the most recent CaptureDocuments.Version for the given RobotId
		public async Task<string> GetLatestDocumentVersionAsync(int hubWorkflowId)
		{
			using (HubApiClient api = new HubApiClient(_options))
			{
				string sql = "SELECT TOP 1 Version FROM CaptureDocuments WITH (NOLOCK) " + $"WHERE RobotId = {hubWorkflowId} " + "ORDER BY CreatedDate DESC;";

				List<Dictionary<string, string>> rows = await api.SelectAsync(sql).ConfigureAwait(false);
				string v;
				// Returns null when there are no documents or when the newest row's Version is
				// blank.
				if (rows != null && rows.Count > 0 && rows[0].TryGetValue("Version", out v) && !string.IsNullOrWhiteSpace(v))
				{
					return v;
				}
				return null;
			}
		}

		/// <summary>
		/// Builds a version of the form yy.MM.dd.NNN from local time. If today's prefix is P and
		/// the newest version is P.004, the result is P.005. If the newest version starts with an
		/// earlier day, or none exists, the result is P.000.
		/// </summary>
		public async Task<string> GetNextVersionAsync(int hubWorkflowId)
		{
			using (HubApiClient api = new HubApiClient(_options))
			{
				string sql = "SELECT TOP 1 Version FROM CaptureDocuments " + $"WHERE RobotId = {hubWorkflowId} " + "ORDER BY CreatedDate DESC";

				var rows = await api.SelectAsync(sql).ConfigureAwait(false);
				string todayPrefix = DateTime.Now.ToString("yy.MM.dd");

				if (rows == null || rows.Count == 0)
					return $"{todayPrefix}.000";

				string lastVersion = rows[0]["Version"];

				if (!lastVersion.StartsWith(todayPrefix))
				{
					return $"{todayPrefix}.000";
				}

				string[] parts = lastVersion.Split('.');
				int counter = 0;
				// A fourth part that is not a number leaves counter at 0, giving P.001. A version
				// with other than four parts also starts from 0. Counters above 999 print with
				// more digits, because the 000 format only pads.
				if (parts.Length == 4)
					int.TryParse(parts[3], out counter);

				counter++;
				return $"{todayPrefix}.{counter:000}";
			}
		}

		// Does NOT export/save via Word automation. Uses the provided sourceDocxPath for S3 upload (avoids dialogs).
		// - Still writes a temp .hpac locally (non-interactive) and uploads both files.
		public async Task<bool> PublishWorkflowAsync(HPACapture.Library.Workflow workflow, string comments, int userId, bool includeVersions = false, string sourceDocxPath = null)
		{
			// Needs a positive HubId. Uploads run first and the insert only afterwards, so an
			// upload exception means no row is written.
			if(workflow == null)
			{
				throw new ArgumentNullException("workflow");
			}
			if(workflow.HubId <= 0)
			{
				throw new InvalidOperationException("Workflow.HubId must be set before publishing.");
			}

			await UploadWorkflowArtifactsAsync(workflow, includeVersions, sourceDocxPath).ConfigureAwait(false);

			// A positive userId is used as given. Otherwise the current user from the context is
			// used, and -1 makes the insert omit CreatedBy.
			int effectiveUserId = userId > 0 ? userId : (_userContext?.CurrentUserId ?? -1);
			return await InsertCaptureDocumentRecordAsync(workflow, comments, effectiveUserId).ConfigureAwait(false);
		}

		// Upload only (no inserts). Returns after HPAC and DOCX are in S3.
		public async Task UploadWorkflowArtifactsAsync(HPACapture.Library.Workflow workflow, bool includeVersions, string sourceDocxPath)
		{
			if(workflow == null)
			{
				throw new ArgumentNullException("workflow");
			}
			// Require a real .docx from the app's versions list
			if(string.IsNullOrWhiteSpace(sourceDocxPath) || !File.Exists(sourceDocxPath))
			{
				throw new InvalidOperationException("Source .docx file path was not provided or does not exist. Pass the originally selected .docx path to avoid Word automation.");
			}

			// The .hpac goes to a TempFiles folder under local application data and is named after
			// the sanitized workflow name.
			string userDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string tempDir = Path.Combine(userDir, "TempFiles");
			Directory.CreateDirectory(tempDir);

			string safeName = SanitizeFileName(workflow.Name);
			string hpacPath = Path.Combine(tempDir, safeName + ".hpac");

			// The finally block deletes the temporary .hpac whether or not the uploads succeed,
			// while upload exceptions still reach the caller.
			try
			{
				// Save the .hpac (contains Versions only if includeVersions = true)
				string content = HPACapture.Library.Ext.Compress(workflow.GenerateFileContent(
															   0, includeVersions, true, true, true, true, true, true, true));

				workflow.AtomicSave(hpacPath, content);

				using(IAmazonS3 s3 = CreateS3Client())
				{
					TransferUtility transfer = new TransferUtility(s3);
					// Both files share this HubId/Version prefix and the sanitized name.
					// InsertCaptureDocumentRecordAsync and DownloadWorkflowDocumentAsync rebuild
					// the same keys to find them.
					string prefix = $"RobotDocumentation/{workflow.HubId}/{workflow.Version}";

					// Upload HPAC
					await transfer.UploadAsync(hpacPath, _storage.BucketName, prefix + "/" + safeName + ".hpac").ConfigureAwait(false);

					// Upload DOCX exactly as-is from the app
					await transfer.UploadAsync(sourceDocxPath, _storage.BucketName, prefix + "/" + safeName + ".docx").ConfigureAwait(false);
				}
			}
			finally { TryDelete(hpacPath); }
		}

		// Insert-only (no uploads). Confirms both files exist first; skips insert if either is missing.
		public async Task<bool> InsertCaptureDocumentRecordAsync(HPACapture.Library.Workflow workflow, string comments, int userId = -1)
		{
			if(workflow == null)
			{
				throw new ArgumentNullException("workflow");
			}

			string safeName = SanitizeFileName(workflow.Name);
			string[] keys = new string[2]
			{
				$"RobotDocumentation/{workflow.HubId}/{workflow.Version}/{safeName}.docx",
				$"RobotDocumentation/{workflow.HubId}/{workflow.Version}/{safeName}.hpac"
			};

			// Abort if neither (or not both) uploads are present — e.g., user canceled upload
			using(IAmazonS3 s3 = CreateS3Client())
			{
				// A missing key returns false before the database is touched.
				foreach(string key in keys)
				{
					if(!await FileExistsInS3Async(s3, _storage.BucketName, key).ConfigureAwait(false))
					{
						return false; // skip insert; don't create a dangling DB row
					}
				}
			}

			using(HubApiClient api = new HubApiClient(_options))
			{
				// If a row with this RobotId and Version already exists, a repeat publish of the
				// same version inserts nothing.
				string existsSql = $"SELECT CaptureDocumentId FROM CaptureDocuments WHERE RobotId = {workflow.HubId} " + $"AND Version = '{EscapeSql(workflow.Version)}';";
				var existingRows = await api.SelectAsync(existsSql).ConfigureAwait(false);
				if(existingRows != null && existingRows.Count > 0)
				{
					return false; // Version already exists
				}
				// Insert metadata row
				string insertSql = userId > 0 ? $"INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, CreatedBy, ComplexityIndex) " + $"VALUES ({workflow.HubId}, '{EscapeSql(workflow.Name)}', '{EscapeSql(workflow.Version)}', " + $"'{EscapeSql(comments)}', {userId}, {workflow.ComplexityIndex});" : $"INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, ComplexityIndex) " + $"VALUES ({workflow.HubId}, '{EscapeSql(workflow.Name)}', '{EscapeSql(workflow.Version)}', " + $"'{EscapeSql(comments)}', {workflow.ComplexityIndex});";

				// Text values pass through EscapeSql. When userId is 0 or less, CreatedBy is left
				// out of the column list.
				await ExecuteSqlAsync(api, insertSql).ConfigureAwait(false);
				return true;
			}
		}

		// ---------- S3 helpers ----------
		private IAmazonS3 CreateS3Client()
		{
			// Each operation builds a new client from the stored access key, secret and region,
			// and the caller disposes it.
			BasicAWSCredentials creds = new BasicAWSCredentials(_storage.AccessKeyId, _storage.SecretAccessKey);
			return new AmazonS3Client(creds, _storage.Region);
		}

		// ---------- utils ----------
		private static string SanitizeFileName(string name)
		{
			// Invalid file-name and path characters are removed rather than replaced, so different
			// names can produce the same key. A null name becomes an empty string.
			string n = name ?? string.Empty;
			foreach(char c in Path.GetInvalidFileNameChars())
			{
				n = n.Replace(c.ToString(), string.Empty);
			}
			foreach(char c in Path.GetInvalidPathChars())
			{
				n = n.Replace(c.ToString(), string.Empty);
			}
			return n;
		}

		private static void TryDelete(string path)
		{
			try
			{
				// Delete errors are only written to the console, so cleanup in a finally block
				// cannot replace the upload's own outcome.
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
			}
			catch
			{
				Console.WriteLine("Failed to delete");
			}
		}

		/// <summary>
		/// Doubling single quotes lets a value like it's sit inside a '...' literal. Null becomes
		/// an empty string.
		/// </summary>
		private static string EscapeSql(string s) => (s ?? string.Empty).Replace("'", "''");

		private static async Task<bool> FileExistsInS3Async(IAmazonS3 s3, string bucket, string key)
		{
			try
			{
				// Only a 404 Not Found counts as missing. Any other S3 error propagates.
				var meta = await s3.GetObjectMetadataAsync(bucket, key).ConfigureAwait(false);
				return meta != null;
			}
			catch(AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				return false;
			}
		}

		// Calls ExecuteAsync(string) on the API client for INSERT/UPDATE if it exists;
		// otherwise falls back to SelectAsync(string).
		private static async Task ExecuteSqlAsync(HubApiClient api, string sql)
		{
			// Looks up a public ExecuteAsync(string) by reflection and awaits the Task it returns.
			// If the client type has no such method, the statement goes through SelectAsync and
			// the result is ignored.
			MethodInfo execute = api.GetType().GetMethod("ExecuteAsync", new Type[] { typeof(string) });
			if(execute != null)
			{
				Task t = (Task)execute.Invoke(api, new object[] { sql });
				await t.ConfigureAwait(false);
				return;
			}
			await api.SelectAsync(sql).ConfigureAwait(false);
		}
	}
}
