/*
 * Describes one backup job and its per-job options, with JSON attributes deciding which members
 * are saved. Limit and LatestBackups are kept in step through SetBackupLimit. Clone copies a plan
 * but shares some of its collections with the original.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SimpleBackupWPF.Core.Models
{
    public class BackupPlan
    {
        /// <summary>
        /// Not serialized, so errors exist only in memory.
        /// </summary>
        [JsonIgnore] public List<ErrorTextClass> ErrorMsgs { get; private init; } = new List<ErrorTextClass>();

        public string Name { get; set; } = string.Empty;

        public Guid Id { get; init; }

        public string PathToBackup { get; set; } = string.Empty;

        public string PathToSave { get; set; } = string.Empty;

        public bool IsActivated { get; set; }

        public BackupStatus Status { get; set; }

        /// <summary>
        /// Stored here because LatestBackups serializes as a plain JSON array, which does not carry
        /// the list's own Limit.
        /// </summary>
        [JsonInclude] public int Limit { get; private set; } = 1;

        /// <summary>
        /// A public field, which System.Text.Json skips unless it is marked JsonInclude.
        /// </summary>
        [JsonInclude] public BackupPlanOptions Options = new BackupPlanOptions();

        public string EncryptedPassword { get; set; } = string.Empty;

        [JsonInclude] public DateTime TimeStamp { get; private set; } = DateTime.Now;

        [JsonInclude] public LimitList LatestBackups { get; private init; } = new LimitList();

        public void SetTimeStamp()
        {
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Lowering the limit makes LatestBackups drop its oldest entries and delete their files;
        /// for example, 4 entries with limit 2 loses the first 2.
        /// </summary>
        public void SetBackupLimit(int limit)
        {
            Limit = limit;
            LatestBackups.Limit = Limit;
        }

        public BackupPlan Clone()
        {
            // ErrorMsgs and LatestBackups are copied by reference, so both plans share the same
            // lists. TimeStamp is not copied, so the clone gets its creation time.
            return new BackupPlan
            {
                Name = Name,
                Id = Id,
                PathToBackup = PathToBackup,
                PathToSave = PathToSave,
                IsActivated = IsActivated,
                Status = Status,
                Limit = Limit,
                EncryptedPassword = EncryptedPassword,
                ErrorMsgs = ErrorMsgs,
                LatestBackups = LatestBackups,
                Options = Options.Clone() as BackupPlanOptions ?? new BackupPlanOptions()
            };
        }
    }

    public class BackupPlanOptions : ICloneable
    {
        public List<Filter> Filter { get; set; } = new List<Filter>();
        public bool Overwrite { get; set; }

        public bool FilterTempFiles { get; set; } = true;

        public bool FilterHiddenFiles { get; set; } = true;

        /// <summary>
        /// Ignored by JSON, so only EncryptedPassword reaches disk.
        /// </summary>
        [JsonIgnore] public string Password { get; set; } = string.Empty;

        public bool DeleteFiles { get; set; }

        public bool UsesAuthentication { get; set; }

        public object Clone()
        {
            // This is a shallow copy, so the Filter list is shared with the original.
            return MemberwiseClone();
        }
    }
}
