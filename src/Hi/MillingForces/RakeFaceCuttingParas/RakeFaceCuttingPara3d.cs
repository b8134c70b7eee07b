/*
 * Holds a rake-face cutting-force parameter set: six coefficients, a shear triple and a plough
 * triple, each ordered edge, cutting, normal. It also holds an anchor rake angle, an optional
 * physics-model version, and a name and note. The coefficients can be reached as fields, as two
 * vectors, by index 0 to 5 and as CSV text. All stored values are read from and written to XML
 * elements named by XName. Reg registers this type's XML generators and then
 * CuttingParaMapLoader's map generators in the same factory. Unit parameters and templates carry
 * only the anchor angle forward.
 */
using App.Motion;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MillingForces.Fittings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using XC = System.Xml.XmlConvert;

namespace Hi.MillingForces.RakeFaceCuttingParas
{
	/// <summary>
	/// 三维矢量刀面切削力系数
	/// <para>// 三维矢量刀面切削力系数</para>
	/// </summary>
	public class RakeFaceCuttingPara3d : IRakeFaceCuttingPara, IMakeXmlSource
	{
		/// <summary>
		/// 添加创建委托到工厂
		/// </summary>
		/// <param name="factory"></param>
		public static void Reg(XFactory factory = null)
		{
			// A null factory falls back to XFactory.Default, so Reg() with no argument registers
			// into that shared factory.
			if (factory == null)
				factory = XFactory.Default;

			factory.Generators.TryAdd(XName, (e, dir, fileName, progress, res) =>
			{
				return CuttingParaPhysicsModel.ReportOnRead(new RakeFaceCuttingPara3d(e, dir), dir, fileName, progress);
			});

			#region 兼容旧版本

			// The literal class-name key lets elements written under that tag be read with the
			// same constructor and reporting as XName.
			factory.Generators.TryAdd("RakeFaceCuttingPara3d", (e, dir, fileName, progress, res) =>
			{
				return CuttingParaPhysicsModel.ReportOnRead(new RakeFaceCuttingPara3d(e, dir), dir, fileName, progress);
			});

			#endregion

			// 顺带注册刀尖刀面铲削力系数映射的创建委托
			CuttingParaMapLoader.RegisterMapGenerators(factory);
		}

		#region ========== 基本内容 ==========

		private string name;
		/// <summary>
		/// 条目的名称
		/// </summary>
		public string Name { get => name; set => name = value; }

		private string note;
		/// <summary>
		/// 条目的注释
		/// </summary>
		public string Note { get => note; set => note = value; }

		#endregion

		#region ========== 与算法相关的属性 ==========

		/// <summary>
		/// NaN marks an anchor angle that was never given. KpOnZeroRakeAngleCoordinate treats it as
		/// zero, and CsvText writes it in degrees through invariant formatting.
		/// </summary>
		private double anchorRakeAngle_rad = double.NaN;
		/// <summary>
		/// 锚定力系数时的刀面倾角 (rad)
		/// </summary>
		public double AnchorRakeAngle_rad { get => anchorRakeAngle_rad; set => anchorRakeAngle_rad = value; }
		/// <summary>
		/// 锚定力系数时的刀面倾角 (deg)
		/// </summary>
		public double AnchorRakeAngle_deg
		{
			get => Hi.Geom.MathUtil.ToDeg(AnchorRakeAngle_rad);
			set => AnchorRakeAngle_rad = Hi.Geom.MathUtil.ToRad(value);
		}

		/// <summary>
		/// Stays null unless set, copied or read from XML through
		/// CuttingParaPhysicsModel.ReadVersion; the vector and scalar constructors leave it null.
		/// </summary>
		private int? physicsModelVersion;
		/// <summary>
		/// 算法版本号
		/// </summary>
		public int? PhysicsModelVersion { get => physicsModelVersion; set => physicsModelVersion = value; }

		#endregion

		#region ========== Ks ( N/mm^2 ) 锚定刀面 ==========

		private double shearEdgeCoeff;
		/// <summary>
		/// N/mm^2
		/// </summary>
		public double ShearEdgeCoeff { get => shearEdgeCoeff; set => shearEdgeCoeff = value; }
		private double shearCuttingCoefficient;
		/// <summary>
		/// N/mm^2
		/// </summary>
		public double ShearCuttingCoefficient { get => shearCuttingCoefficient; set => shearCuttingCoefficient = value; }
		private double shearNormalCoefficient;
		/// <summary>
		/// N/mm^2
		/// </summary>
		public double ShearNormalCoefficient { get => shearNormalCoefficient; set => shearNormalCoefficient = value; }
		private double ploughEdgeCoeff;
		/// <summary>
		/// Kp (N/mm^2) 锚定刀面
		/// </summary>
		public double PloughEdgeCoeff { get => ploughEdgeCoeff; set => ploughEdgeCoeff = value; }
		private double ploughingCuttingCoefficient;
		/// <summary>
		/// Kp (N/mm^2) 锚定刀面
		/// </summary>
		public double PloughingCuttingCoefficient { get => ploughingCuttingCoefficient; set => ploughingCuttingCoefficient = value; }
		private double ploughingNormalCoefficient;
		/// <summary>
		/// Kp (N/mm^2) 锚定刀面
		/// </summary>
		public double PloughingNormalCoefficient { get => ploughingNormalCoefficient; set => ploughingNormalCoefficient = value; }
		/// <summary>
		/// Ks ( N/mm^2 ) 锚定刀面
		/// </summary>
		public vec3d_t ShearEcn
		{
			// Vector components map x to edge, y to cutting and z to normal. The setter assigns
			// all three fields at once through a tuple.
			get => new vec3d_t(ShearEdgeCoeff, ShearCuttingCoefficient, ShearNormalCoefficient);
			set => (ShearEdgeCoeff, ShearCuttingCoefficient, ShearNormalCoefficient) = (value.x, value.y, value.z);
		}
		/// <summary>
		/// Kp ( N/mm^2 ) 锚定刀面
		/// </summary>
		public vec3d_t PloughEcn
		{
			get => new vec3d_t(PloughEdgeCoeff, PloughingCuttingCoefficient, PloughingNormalCoefficient);
			set => (PloughEdgeCoeff, PloughingCuttingCoefficient, PloughingNormalCoefficient) = (value.x, value.y, value.z);
		}

		#endregion

		#region ========== 衍生属性 ==========

		/// <summary>
		/// 切屑流角 (rad), 基于锚定刀面
		/// </summary>
		public double ChipFlowAngle_rad => Math.Atan2(ShearEdgeCoeff, ShearCuttingCoefficient);
		/// <summary>
		/// 切屑流角 (deg), 基于锚定刀面
		/// </summary>
		public double ChipFlowAngle_deg => Hi.Geom.MathUtil.ToDeg(ChipFlowAngle_rad);

		/// <summary>
		/// 摩擦楔角 (rad), 基于锚定刀面
		/// </summary>
		public double FrictionAngle_rad => Math.Atan2(Math.Sqrt(ShearEdgeCoeff * ShearEdgeCoeff + ShearCuttingCoefficient * ShearCuttingCoefficient), -ShearNormalCoefficient);

		/// <summary>
		/// 摩擦楔角 (deg), 基于锚定刀面
		/// </summary>
		public double FrictionAngle_deg => Hi.Geom.MathUtil.ToDeg(FrictionAngle_rad);

		#endregion

		#region ========== 构造 ==========

		/// <summary>
		/// 构造一个零值对象, <see cref="PhysicsModelVersion"/> 需要后续设置, 否则无法进行计算
		/// </summary>
		public RakeFaceCuttingPara3d()
		{

		}

		/// <summary>
		/// 复制构造
		/// </summary>
		/// <param name="src"></param>
		public RakeFaceCuttingPara3d(RakeFaceCuttingPara3d src)
		{
			// Copies every stored value, including version and anchor, so Duplicate returns an
			// object whose later SetElementByIndex calls do not touch the source.
			Name = src.Name;
			Note = src.Note;
			ShearEdgeCoeff = src.ShearEdgeCoeff;
			ShearCuttingCoefficient = src.ShearCuttingCoefficient;
			ShearNormalCoefficient = src.ShearNormalCoefficient;
			PloughEdgeCoeff = src.PloughEdgeCoeff;
			PloughingCuttingCoefficient = src.PloughingCuttingCoefficient;
			PloughingNormalCoefficient = src.PloughingNormalCoefficient;
			AnchorRakeAngle_rad = src.AnchorRakeAngle_rad;
			PhysicsModelVersion = src.PhysicsModelVersion;
		}

		/// <summary>
		/// 构造
		/// </summary>
		public RakeFaceCuttingPara3d(
			vec3d_t shearEcn,
			vec3d_t ploughEcn,
			double anchorRakeAngle_rad = double.NaN)
		{
			// Name, Note and PhysicsModelVersion stay null here. The anchor defaults to NaN when
			// omitted, which is the value CuttingParaMapLoader passes explicitly.
			ShearEdgeCoeff = shearEcn.x;
			ShearCuttingCoefficient = shearEcn.y;
			ShearNormalCoefficient = shearEcn.z;
			PloughEdgeCoeff = ploughEcn.x;
			PloughingCuttingCoefficient = ploughEcn.y;
			PloughingNormalCoefficient = ploughEcn.z;
			AnchorRakeAngle_rad = anchorRakeAngle_rad;
		}

		/// <summary>
		/// 构造
		/// </summary>
		public RakeFaceCuttingPara3d(
				double kse, double ksc, double ksn,
				double kpe, double kpc, double kpn,
				double anchorRakeAngle_rad)
		{
			ShearEdgeCoeff = kse;
			ShearCuttingCoefficient = ksc;
			ShearNormalCoefficient = ksn;
			PloughEdgeCoeff = kpe;
			PloughingCuttingCoefficient = kpc;
			PloughingNormalCoefficient = kpn;
			AnchorRakeAngle_rad = anchorRakeAngle_rad;
		}

		#endregion

		#region ========== XML文件读写 ==========

		/// <summary>
		/// 节点名称
		/// </summary>
		public static string XName => XN.RakeFaceCuttingParaMap;

		public RakeFaceCuttingPara3d(XElement src, string baseDirectory)
		{
			// Name、Note
			XmlUtil.SetNameNote(this, src);

			var xcvt = XC.ToDouble;
			if (src.Element(XN.Kse) != null)
			{
				ShearEdgeCoeff = xcvt(src.Element(XN.Kse).Value);
			}

			if (src.Element(XN.Ksc) != null)
			{
				ShearCuttingCoefficient = xcvt(src.Element(XN.Ksc).Value);
			}

			if (src.Element(XN.Ksn) != null)
			{
				ShearNormalCoefficient = xcvt(src.Element(XN.Ksn).Value);
			}

			if (src.Element(XN.Kpe) != null)
			{
				PloughEdgeCoeff = xcvt(src.Element(XN.Kpe).Value);
			}

			if (src.Element(XN.Kpc) != null)
			{
				PloughingCuttingCoefficient = xcvt(src.Element(XN.Kpc).Value);
			}

			if (src.Element(XN.Kpn) != null)
			{
				PloughingNormalCoefficient = xcvt(src.Element(XN.Kpn).Value);
			}

			if (src.Element(XN.AnchorRakeAngleDeg) != null)
			{
				// The element holds degrees; the AnchorRakeAngle_deg setter converts to radians
				// for the stored field.
				AnchorRakeAngle_deg = xcvt(src.Element(XN.AnchorRakeAngleDeg).Value);
			}

			PhysicsModelVersion = CuttingParaPhysicsModel.ReadVersion(src);
		}
		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			// Writes all six coefficients, the anchor angle in degrees and the version element.
			// XElement formats double content with XmlConvert, so NaN is written as "NaN", text
			// the XML constructor parses back.
			var src = new XElement(XName,
				/* --.Note-- */
				XmlUtil.GetNameNoteXElementList(this),
				/* Kse-- */
				new XElement(XN.Kse, ShearEdgeCoeff),
				/* Ksc-- */
				new XElement(XN.Ksc, ShearCuttingCoefficient),
				/* Ksn-- */
				new XElement(XN.Ksn, ShearNormalCoefficient),
				/* Kpe-- */
				new XElement(XN.Kpe, PloughEdgeCoeff),
				/* Kpc-- */
				new XElement(XN.Kpc, PloughingCuttingCoefficient),
				/* Kpn-- */
				new XElement(XN.Kpn, PloughingNormalCoefficient),
				/* AnchorRakeAngle-- */
				new XElement(XN.AnchorRakeAngleDeg, AnchorRakeAngle_deg),
				/* PhysicsModelVersion-- */
				CuttingParaPhysicsModel.MakeVersionXElement(PhysicsModelVersion)
				);
			return src;
		}

		#endregion

		#region ========== 实现 ICuttingPara ==========

		/// <summary>
		/// Six matches the indices 0 to 5 accepted by SetElementByIndex and GetElementByIndex; the
		/// anchor angle is not an element.
		/// </summary>
		public int ElementNum => 6;
		public XElement ToTemplateXElement() => new XElement(XName);
		/// <summary>
		/// Builds one unit parameter per index. For example, index 3 gives PloughEdgeCoeff 1 and
		/// the other five 0, each keeping this anchor angle. Any parameter's six fields equal the
		/// sum over i of GetElementByIndex(i) times unit i.
		/// </summary>
		public List<ICuttingPara> GenUnitParas() =>
				Enumerable.Range(0, ElementNum).Select(i => GenUnitPara(i)).ToList<ICuttingPara>();
		public void SetElementByIndex(int elementIndex, double v)
		{
			switch (elementIndex)
			{
				case 0: ShearEdgeCoeff = v; break;
				case 1: ShearCuttingCoefficient = v; break;
				case 2: ShearNormalCoefficient = v; break;
				case 3: PloughEdgeCoeff = v; break;
				case 4: PloughingCuttingCoefficient = v; break;
				case 5: PloughingNormalCoefficient = v; break;
				default:
					// Indices outside 0 to 5 throw here as NotImplementedException, while
					// GetElementByIndex throws IndexOutOfRangeException for the same range.
					throw new NotImplementedException($"{nameof(RakeFaceCuttingPara3d)}"
							+ $".{nameof(SetElementByIndex)} elementIndex:{elementIndex}");
			}
		}

		public double GetElementByIndex(int index) => index switch
		{
			0 => ShearEdgeCoeff,
			1 => ShearCuttingCoefficient,
			2 => ShearNormalCoefficient,
			3 => PloughEdgeCoeff,
			4 => PloughingCuttingCoefficient,
			5 => PloughingNormalCoefficient,
			_ => throw new IndexOutOfRangeException($"{nameof(RakeFaceCuttingPara3d)}.{nameof(GetElementByIndex)}"),
		};

		/// <summary>
		/// The template keeps only the anchor angle; its coefficients are zero and its Name, Note
		/// and version are null.
		/// </summary>
		public ICuttingPara CloneTemplate() => new RakeFaceCuttingPara3d() { AnchorRakeAngle_rad = AnchorRakeAngle_rad };

		#endregion

		#region ========== 实现 IGetCuttingPara ==========

		/// <summary>
		/// Returns the same instance, so changes made through the result change this object.
		/// </summary>
		public ICuttingPara GetCuttingPara() => this;

		#endregion

		#region ========== 实现 IDuplicate ==========

		/// <summary>
		/// 复制
		/// </summary>
		/// <param name="res"></param>
		public object Duplicate(params object[] res) => new RakeFaceCuttingPara3d(this);

		#endregion

		#region ========== 实现 刀齿刀槽形状 ==========

		/// <summary>
		/// 等于1
		/// </summary>
		public int FluteFormNum => 1;

		#endregion

		#region ========== CSV文本 ==========

		/// <summary>
		/// CSV文本
		/// </summary>
		public string CsvText
		{
			get
			{
				return FormattableString.Invariant($"{ShearEdgeCoeff.ToInv()},{ShearCuttingCoefficient.ToInv()},{ShearNormalCoefficient.ToInv()},")
					+ FormattableString.Invariant($"{PloughEdgeCoeff.ToInv()},{PloughingCuttingCoefficient.ToInv()},{PloughingNormalCoefficient.ToInv()},{AnchorRakeAngle_deg}");
			}
			set
			{
				// Fields are positional. Fewer than six throws IndexOutOfRangeException, and an
				// empty field, such as the seventh in "1,2,3,4,5,6,", throws FormatException after
				// the earlier fields are already assigned. Without a seventh field the current
				// anchor is kept, and fields past the seventh are ignored.
				var ss = value.Split(',');
				ShearEdgeCoeff = XC.ToDouble(ss[0]);
				ShearCuttingCoefficient = XC.ToDouble(ss[1]);
				ShearNormalCoefficient = XC.ToDouble(ss[2]);
				PloughEdgeCoeff = XC.ToDouble(ss[3]);
				PloughingCuttingCoefficient = XC.ToDouble(ss[4]);
				PloughingNormalCoefficient = XC.ToDouble(ss[5]);
				// 第7个参数(锚定刀面倾角)可选
				if (ss.Length >= 7)
				{
					AnchorRakeAngle_deg = XC.ToDouble(ss[6]);
				}
			}
		}

		#endregion

		#region ========== Helper ==========

		/// <summary>
		/// Multiplies the vector by a mat4d_t built from the X axis and the angle.
		/// KpOnZeroRakeAngleCoordinate applies this to PloughEcn with the anchor angle, using angle
		/// 0 when the anchor is NaN.
		/// </summary>
		internal static vec3d_t RotateAboutXAxis(vec3d_t v, double rad) => v * new mat4d_t(vec3d_t.XAxis, rad);

		/// <summary>
		/// 基于锚定角度时的Kp ( N/mm^2 )
		/// </summary>
		public vec3d_t KpOnZeroRakeAngleCoordinate => RotateAboutXAxis(this.PloughEcn, double.IsNaN(this.AnchorRakeAngle_rad) ? 0 : this.AnchorRakeAngle_rad);

		/// <summary>
		/// 产生一个指定编号的单元参数, 其他元素都为0
		/// </summary>
		/// <param name="elementIndex"></param>
		/// <returns></returns>
		private RakeFaceCuttingPara3d GenUnitPara(int elementIndex)
		{
			// The unit parameter takes this object's anchor angle, so every GenUnitParas result
			// shares it; its version stays null.
			var unitPara = new RakeFaceCuttingPara3d() { AnchorRakeAngle_rad = AnchorRakeAngle_rad };
			unitPara.SetElementByIndex(elementIndex, 1.0);
			return unitPara;
		}


		#endregion
	}
}
