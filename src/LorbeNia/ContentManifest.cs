/*
 * Plain data shapes for a content manifest: a version, generation time and notes, plus a list of
 * files, each with a path, byte size and SHA-256 text.
 */
using System.Collections.Generic;

namespace LorbeNia
{
	public sealed class ManifestFile
	{
		public string Path { get; set; } = string.Empty;
		public long Size { get; set; }
		public string Sha256 { get; set; } = string.Empty;
	}

	public sealed class ContentManifest
	{
		public string Version { get; set; } = string.Empty;
		public string GeneratedAt { get; set; } = string.Empty;
		public string Notes { get; set; } = string.Empty;
		public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
	}
}
