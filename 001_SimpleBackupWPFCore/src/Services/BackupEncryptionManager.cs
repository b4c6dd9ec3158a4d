/*
 * Checks passwords for backup plans by hashing them with SHA-256 and comparing the result with the
 * hash stored on the plan, which is fetched by id from BackupPlanManager.
 */
using SimpleBackupWPF.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace SimpleBackupWPF.Core.Services
{
    public class BackupEncryptionManager
    {
        private readonly BackupPlanManager _planManager;

        public BackupEncryptionManager(BackupPlanManager planManager)
        {
            _planManager = planManager;
        }

        public bool TryEncryptBackupPlan(string password, Guid backupPlanId)
        {
            // A null or empty password never matches, and a plan that is not found is compared
            // against null, which also gives false.
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            var plan = _planManager.GetBackupPlan(backupPlanId);
            return HashPassword(password) == plan?.EncryptedPassword;
        }

        public bool IsBackupDecrypted(Guid backupPlanId)
        {
            var plan = _planManager.GetBackupPlan(backupPlanId);
            // True when the password currently held in the plan's options hashes to the stored
            // value.
            return plan is not null && HashPassword(plan.Options.Password) == plan.EncryptedPassword;
        }

        public static string HashPassword(string password)
        {
            // The output is 64 lowercase hex characters, two for each byte of the 32-byte digest,
            // so stored hashes must use the same form.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            var builder = new StringBuilder();
            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
