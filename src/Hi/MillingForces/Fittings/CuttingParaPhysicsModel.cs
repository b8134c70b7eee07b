#nullable enable
using System;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;

namespace Hi.MillingForces.Fittings;

/// <summary>
/// Central helper for the <see cref="ICuttingPara.PhysicsModelVersion"/> number
/// and how a parameter file records it.
/// </summary>
public static class CuttingParaPhysicsModel
{
    /// <summary>Model version written by the current builders of these parameters.</summary>
    public const int CurrentVersion = 2;

    /// <summary>XML element name carrying the version number.</summary>
    public const string VersionXName = "PhysicsModelVersion";

    /// <summary>
    /// Reads the optional physics-model version from a parameter file root.
    /// Absent or unparseable → null (= "no versioning metadata recorded").
    /// </summary>
    public static int? ReadVersion(XElement? src)
    {
        string? raw = src?.Element(VersionXName)?.Value;
        return raw != null && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v
            : null;
    }

    /// <summary>
    /// The version element to write, or <c>null</c> to omit it (unversioned).
    /// </summary>
    public static XElement? MakeVersionXElement(int? version)
        => version.HasValue ? new XElement(VersionXName, version.Value) : null;

    /// <summary>
    /// Reports the version of parameters read from a file against
    /// <see cref="CurrentVersion"/>, as a warning when it is not the current version.
    /// </summary>
    /// <typeparam name="T">The concrete cutting-parameters type that was read.</typeparam>
    /// <param name="para">The parameters that were read, or <c>null</c> if loading failed (no-op).</param>
    /// <param name="baseDirectory">Base directory used to resolve the displayed path (for the message label).</param>
    /// <param name="relFile">File path relative to <paramref name="baseDirectory"/> (for the message label).</param>
    /// <param name="progress">The message sink; <c>null</c> = silent.</param>
    /// <returns><paramref name="para"/> unchanged (reporting is a pure side effect).</returns>
    public static T? ReportOnRead<T>(T? para, string? baseDirectory, string? relFile, IProgress<IMessage>? progress)
        where T : class, ICuttingPara
    {
        if (para == null || progress == null) return para;
        string? label = LabelOf(para,
            string.IsNullOrEmpty(relFile) ? null : PathUtil.Combine(baseDirectory ?? BaseDirectory.i, relFile));
        ReportVersion(para, label, progress);
        return para;
    }

    /// <summary>Displayed source of a parameter object: its file path when read from a file, else its name / type.</summary>
    public static string LabelOf(ICuttingPara para, string? file)
        => string.IsNullOrEmpty(file)
            ? (string.IsNullOrWhiteSpace(para?.Name) ? para?.GetType().Name : para!.Name)!
            : file;

    /// <summary>Version-policy decision; silent no-op when <paramref name="progress"/> is <c>null</c>.</summary>
    public static void ReportVersion(ICuttingPara para, string? label, IProgress<IMessage>? progress)
    {
        int? version = para?.PhysicsModelVersion;
        if (!version.HasValue || version == CurrentVersion) return;
        if (version < CurrentVersion)
            progress?.ConfigurationWarningFmt(
                KnowledgeBaseMessage_ja_jp.WarnReadOldVersion_label,
                $"{label} (v{version} < v{CurrentVersion})");
        else
            progress?.ConfigurationWarningFmt(
                KnowledgeBaseMessage_ja_jp.WarnReadNewerVersion_label,
                $"{label} (v{version} > v{CurrentVersion})");
    }
}
