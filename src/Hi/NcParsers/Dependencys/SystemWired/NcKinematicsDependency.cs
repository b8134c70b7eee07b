/*
 * Stands in for machine kinematics during NC compilation by forwarding every IMachineKinematics
 * call to whatever KinematicsProvider returns at that moment. The forwarding members go through
 * the private Kinematics property, which throws when the provider is missing or yields null and
 * can add a reason from UnavailableReasonProvider. Callers that must not throw use
 * KinematicsOrNull instead. A separate provider supplies a nullable program-zero-to-pn matrix.
 * None of the providers are serialized, so after loading from XML they must all be assigned again.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using App.Localization;
using Common.Messages;
using Common.XmlUtils;
using Geom;
using DrameLio.Xyzabc;
using System;
using System.Xml.Linq;

/// <summary>
/// NC 컴파일 중에 이용 가능한 운동학 서비스를 제공하는 종속성.
/// <para/>
/// <b>동작 요약</b>: <see cref="IMachineKinematics"/>를 그대로 구현하며, 실제 일은
/// <see cref="KinematicsProvider"/>에 위임한다.
/// Provider 미설정·호출 시 null 반환 시 InvalidOperationException.
/// </summary>
public class NcKinematicsDependency : INcDependency, IMakeXmlSource, IMachineKinematics
{
    #region actives

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;

        // The generated instance has no providers, so any forwarded kinematics call throws until
        // KinematicsProvider is set.
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new NcKinematicsDependency());
    }

    #endregion actives

    #region statics

    public static string XName => StringTable.CachedString2369();

    #endregion statics

    #region Interfaces / IMachineKinematics

    /// <summary>
    /// 사용할 운동학 인터페이스를 돌려주는 provider.
    /// </summary>
    public Func<IMachineKinematics> KinematicsProvider { get; set; }

    /// <summary>
    /// 운동학을 구할 수 없을 때 예외 메시지에 덧붙일 사유를 돌려주는 provider.
    /// </summary>
    public Func<string> UnavailableReasonProvider { get; set; }

    /// <summary>
    /// 사용 가능한 운동학 인터페이스를 돌려줌.
    /// Provider가 없거나 null을 반환하면 InvalidOperationException.
    /// </summary>
    IMachineKinematics Kinematics => (KinematicsProvider ?? throw new InvalidOperationException($"{nameof(KinematicsProvider)} is not assigned"))()
        ?? throw new InvalidOperationException("Cannot resolve any kinematics. " + Reason);

    /// <summary>
    /// Builds the end of the exception message: a non-empty reason r becomes " : " + r, while a
    /// missing provider or a null or empty reason adds nothing.
    /// </summary>
    string Reason
    {
        get
        {
            var reason = UnavailableReasonProvider?.Invoke();
            return !string.IsNullOrEmpty(reason) ? " : " + reason : string.Empty;
        }
    }

    #endregion Interfaces / IMachineKinematics

    #region Interfaces / 제공자 링크

    /// <summary>
    /// 운동학이 사용 불가 상황일 수 있는 호출자가 null 검사용.
    /// </summary>
    public IMachineKinematics KinematicsOrNull => KinematicsProvider?.Invoke();

    /// <summary>
    /// program zero 기준의 pn 행렬을 돌려주는 provider.
    /// </summary>
    public Func<System.Nullable<Hi.Geom.mat4d_t>> ProgramZeroToPnProvider { get; set; }

    /// <summary>
    /// 설정된 pn 행렬. provider가 없거나 null을 반환하면 <c>null</c>.
    /// </summary>
    public System.Nullable<Hi.Geom.mat4d_t> ProgramZeroToPnOrNull => ProgramZeroToPnProvider?.Invoke();

    #endregion Interfaces / 제공자 링크

    #region ctor

    /// <summary>
    /// Leaves every provider unset.
    /// </summary>
    public NcKinematicsDependency() { }

    /// <summary>
    /// Sets only the kinematics provider, leaving the reason and matrix providers null.
    /// </summary>
    public NcKinematicsDependency(Func<IMachineKinematics> provider)
    {
        KinematicsProvider = provider;
    }

    #endregion ctor

    #region IMakeXmlSource

    /// <summary>
    /// 운동학 제공자는 직렬화하지 않으며, 빈 엘리먼트만 구성함.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    #endregion IMakeXmlSource

    #region IMachineKinematics

    /// <summary>
    /// Each forwarding call resolves Kinematics again, so the provider is invoked once per call. A
    /// provider that starts returning null makes the next call throw InvalidOperationException
    /// before the target is reached.
    /// </summary>
    public bool OrientationToMcAbc(mat4d_t tiltMat, out vec3d_t mcAbc_rad) => Kinematics.OrientationToMcAbc(tiltMat, out mcAbc_rad);
    public bool OrientationToMcAbc(vec3d_t toolAxialNormal, out vec3d_t mcAbc_rad) => Kinematics.OrientationToMcAbc(toolAxialNormal, out mcAbc_rad);
    public bool OrientationToMcAbc(mat4d_t tiltMat, AbcTravel travel, out vec3d_t mcAbc_rad) => Kinematics.OrientationToMcAbc(tiltMat, travel, out mcAbc_rad);
    public bool OrientationToMcAbc(vec3d_t toolAxialNormal, AbcTravel travel, out vec3d_t mcAbc_rad) => Kinematics.OrientationToMcAbc(toolAxialNormal, travel, out mcAbc_rad);
    public mat4d_t McAbcToMat(vec3d_t mcAbc_rad) => Kinematics.McAbcToMat(mcAbc_rad);
    /// <summary>
    /// McToPn and McToMat return their result directly with no success flag, unlike the
    /// OrientationToMcAbc and PnToMc members, which report through a bool.
    /// </summary>
    public dvec3d_t McToPn(dvec3d_t mcXyzabc) => Kinematics.McToPn(mcXyzabc);
    public mat4d_t McToMat(dvec3d_t mcXyzabc) => Kinematics.McToMat(mcXyzabc);
    public bool PnToMc(dvec3d_t pn, out dvec3d_t mcXyzabc_rad) => Kinematics.PnToMc(pn, out mcXyzabc_rad);

    #endregion IMachineKinematics
}
