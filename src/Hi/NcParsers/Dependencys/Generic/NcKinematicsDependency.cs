/*
 * Exposes machine kinematics as an NC dependency by forwarding every IMachineKinematics call to an
 * object that a provider delegate returns at call time. The provider can be passed to the
 * constructor or assigned later through the property. The static constructor registers a factory
 * under XName, and MakeXmlSource writes only an empty element of that name. The provider is
 * therefore never written to XML, and it must be set again after an instance is rebuilt from XML.
 */
using System;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningProcs;
using DrameLio.Xyzabc;

namespace Hi.NcParsers.Dependencys.Generic
{
    /// <summary>
    /// 機械運動学（正変換・逆変換）を提供する NC 診断用依存関係。
    /// 実体クラスへの依存を避けるため、運動学の取得は遅延ロードする。
    /// </summary>
    public class NcKinematicsDependency : INcDependency, IMakeXmlSource, IMachineKinematics
    {
        /// <summary> XMLに登録された機能名を取得します </summary>
        public static string XName => typeof(NcKinematicsDependency).ReflectionFullName();

        /// <summary> 機械運動学プロバイダを取得・設定します </summary>
        public Func<IMachineKinematics>? KinematicsProvider { get; set; }

        /// <summary>
        /// The provider is called again on every access, with nothing cached, so each forwarded
        /// call uses whatever the provider returns at that moment. It throws
        /// InvalidOperationException if the provider is unset or returns null.
        /// </summary>
        private IMachineKinematics whole => (this.KinematicsProvider ?? throw new InvalidOperationException(Words.RI.G("Provider not set")))()
            ?? throw new InvalidOperationException(Words.RI.G("供給なし"));

        static NcKinematicsDependency()
        {
            // The factory ignores all five arguments, so instances created this way start without
            // a provider.
            XFactory.Regs.Add(XName, (d, f, g, h, i) => new NcKinematicsDependency());
        }

        /// <summary>
        /// 既定のコンストラクタです。
        /// </summary>
        public NcKinematicsDependency()
        {
        }

        /// <summary>
        /// プロバイダ付きコンストラクタです。
        /// </summary>
        /// <param name="provider"> 運動学プロバイダ </param>
        public NcKinematicsDependency(Func<IMachineKinematics> provider)
        {
            this.KinematicsProvider = provider;
        }

        /// <summary> 診断用の XML を生成します </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new XElement(XName);

        /// <summary> 姿勢行列をABC回転軸へ逆変換する </summary>
        public bool OrientationToMcAbc(Mat4d tiltMat, out Vec3d mcAbc_rad)
            => this.whole.OrientationToMcAbc(tiltMat, out mcAbc_rad);

        /// <summary> 工具正規化軸ベクトルをABC回転軸へ逆変換する </summary>
        public bool OrientationToMcAbc(Vec3d toolAxialNormal, out Vec3d mcAbc_rad)
            => this.whole.OrientationToMcAbc(toolAxialNormal, out mcAbc_rad);

        /// <summary> ABC回転角を回転行列に変換する </summary>
        public Mat4d McAbcToMat(Vec3d mcAbc_rad)
            => this.whole.McAbcToMat(mcAbc_rad);

        /// <summary> 機械座標系XYZABCのベクトルを工具正規化軸ベクトルに変換する </summary>
        public DVec3d McToPn(DVec3d mcXyzabc)
            => this.whole.McToPn(mcXyzabc);

        /// <summary> 機械座標系XYZABCのベクトルを回転行列に変換する </summary>
        public Mat4d McToMat(DVec3d mcXyzabc)
            => this.whole.McToMat(mcXyzabc);

        /// <summary> XYZ座標PnとABC角をXYZABCに逆変換する </summary>
        public bool PnToMc(DVec3d pn, out DVec3d mcXyzabc_rad)
            => this.whole.PnToMc(pn, out mcXyzabc_rad);
    }
}
