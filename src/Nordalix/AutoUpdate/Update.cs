namespace Nordalix.AutoUpdate
{
	using Nordalix.AutoUpdate.ReleaseInfo;

	public class Update
	{
		public string Path { get; set; }

		public ApiLatestVersion Release { get; set; }

		public bool Restart { get; set; }

		public bool ReadyForInstall { get; set; }

		/// <summary>
		/// Whether the version is on offer through the release candidate channel, meaning that
		/// versions that are published as release candidates are acceptable as well.
		/// </summary>
		public bool IncludeReleased { get; set; }
	}
}
