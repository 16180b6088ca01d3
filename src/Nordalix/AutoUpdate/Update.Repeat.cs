/*
 * Describes an update: the setup's file path, its release details and a Restart flag.
 */
using Nordalix.AutoUpdate.ReleaseInfo;

namespace Nordalix.AutoUpdate
{
    public class Update
    {
        public string Path { get; set; }
        public ApiLatestVersion Release { get; set; }
        public bool Restart { get; set; }
    }
}
