/*
 * Registers XML generators that build RakeFaceCuttingPara3d objects from three element kinds,
 * using two readers. The reader for the two map keys accepts only data whose flute, chamfer-tooth
 * and common-tooth form counts are all 1. It builds the shear and plough vectors from the two
 * tooth-face vectors. The reader for the multi-form key parses the first entry of a list element
 * and passes the result through CuttingParaPhysicsModel.ReportOnRead. On invalid input, both
 * readers report a configuration error through progress and return null.
 */
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.RakeFaceCuttingParas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace App.Motion
{
	/// <summary>
	/// 通用<seealso cref="RakeFaceCuttingPara3d"/>文件读写, 节点名采用驼峰式写法
	/// </summary>
	internal static class CuttingParaMapLoader
	{
		/// <summary>
		/// 旧节点名: 刀尖刀面铲削力系数映射
		/// </summary>
		internal const string RakeFaceMapKey = "RakeFaceCuttingParaMap";
		/// <summary>
		/// 新节点名: 刀尖刀面铲削力系数映射
		/// </summary>
		internal const string UniMapKey = "UniCuttingParaMap";
		/// <summary>
		/// 万能刀面铲削力系数
		/// </summary>
		internal const string MultiFormMapKey = "MultiFormRakeFaceCuttingPara";

		#region ========== XML读写 ==========

		/// <summary>
		/// 注册创建委托
		/// </summary>
		/// <param name="factory"></param>
		internal static void RegisterMapGenerators(XFactory factory)
		{
			// 刀尖刀面铲削力系数映射
			factory.Generators.TryAdd(XN.RakeFaceCuttingParaMap, (e, dir, fileName, progress, res) =>
			{
				// RakeFaceCuttingPara3d.Reg adds a generator under its XName, which is
				// XN.RakeFaceCuttingParaMap, before calling this method. Which generator serves
				// that key therefore depends on how Generators.TryAdd treats an existing key.
				return MultiFormRakeFaceCuttingPara(e, dir, fileName, progress);
			});
			factory.Generators.TryAdd(XN.UniCuttingParaMap, (e, dir, fileName, progress, res) =>
			{
				return MultiFormRakeFaceCuttingPara(e, dir, fileName, progress);
			});

			// 万能铲削力系数映射文本
			factory.Generators.TryAdd(XN.MultiFormRakeFaceCuttingPara, (e, dir, fileName, prog, res) =>
				CuttingParaPhysicsModel.ReportOnRead(
					XCutListCuttingFActPhysicsModel_v3(e, dir, fileName, prog), dir, fileName, prog));
		}


		private static RakeFaceCuttingPara3d MultiFormRakeFaceCuttingPara(
			XElement xe, string baseDirectory, string relFile, IProgress<IMessage> progress)
		{
			// The checks short-circuit: the chamfer and common counts are parsed only once the
			// flute count is 1. For example, FluteFormNum 2 or a missing CommonToothFormNum skips
			// the block and falls through to the error report.
			if (ReadToInt(xe, XN.FluteFormNum, out var fluteFormNum) &&
					fluteFormNum == 1 &&
					ReadToInt(xe, XN.ChamferToothFormNum, out var chamferToothFormNum) &&
					ReadToInt(xe, XN.CommonToothFormNum, out var commonToothFormNum))
			{
				if (chamferToothFormNum == 1 && commonToothFormNum == 1)
				{
					// The chamfer-tooth face becomes the shear vector and the common-tooth face
					// the plough vector. A missing face element yields a zero vector, the anchor
					// angle stays NaN and PhysicsModelVersion stays null.
					return new RakeFaceCuttingPara3d(
						ReadVector3d(xe, XN.ChamferToothFace),
						ReadVector3d(xe, XN.CommonToothFace),
						double.NaN)
					{
						Name = xe.Element(XN.Name)?.Value,
						Note = xe.Element(XN.Note)?.Value,
					};
				}
			}
			// 不合法, 报告问题
			MessageReporting(xe, baseDirectory, relFile, progress);
			return null;
		}
		private static RakeFaceCuttingPara3d XCutListCuttingFActPhysicsModel_v3(
			XElement xe, string baseDirectory, string relFile, IProgress<IMessage> progress)
		{
			if (ReadToInt(xe, XN.FluteFormNum, out var fluteFormNum) && fluteFormNum == 1)
			{
				// CuttingFActFaceList > CuttingFActFace
				RakeFaceCuttingPara3d ret = GetRakeFaceCuttingPara3dListFromXCuttingFActFaceList(xe, baseDirectory);
				if (ret != null)
				{
					// Name and Note from the outer element replace whatever the inner constructor
					// read, and become null when the outer element lacks them.
					ret.Name = xe.Element(XN.Name)?.Value;
					ret.Note = xe.Element(XN.Note)?.Value;
					return ret;
				}
			}
			// 不合法, 报告问题
			MessageReporting(xe, baseDirectory, relFile, progress);
			return null;
		}

		/// <summary>
		/// 从列表节点中读取第一个刀面铲削力系数
		/// </summary>
		/// <param name="xele"></param>
		/// <param name="baseDirectory"></param>
		/// <returns></returns>
		private static RakeFaceCuttingPara3d GetRakeFaceCuttingPara3dListFromXCuttingFActFaceList(
				XElement xele, string baseDirectory)
		{
			var listEle = xele.Element(XN.RakeFaceCuttingParaList);
			XElement ele0;
			// A missing list is not an error: it yields six zero coefficients, a NaN anchor and a
			// null version.
			if (listEle == null)
			{
				/* RakeFaceCuttingParaList节点没有时, 直接返回一个默认值 */
				return new RakeFaceCuttingPara3d(0, 0, 0, 0, 0, 0, double.NaN);
			}
			else
			{
				// Only the first RakeFaceCuttingPara entry is used. Inside it, the child names are
				// tried in order, and the first match is parsed by the XML constructor.
				ele0 = listEle.Elements(XN.RakeFaceCuttingPara).FirstOrDefault();
				var ele = ele0?.Element(RakeFaceCuttingPara3d.XName);
				if (ele == null)
				{
					ele = ele0?.Element(XN.RakeFaceCuttingParaMap) ?? ele0?.Element(XN.CuttingFActFaceList);
				}
				if (ele != null)
				{
					return new RakeFaceCuttingPara3d(ele, baseDirectory);
				}
			}


			return null;
		}

		private static void MessageReporting(XElement xe, string baseDirectory, string relFile, IProgress<IMessage> progress)
		{
			string nName = xe.Name.LocalName;
			if (string.IsNullOrEmpty(relFile))
			{
				if (progress != null)
				{
					MessageUtil.ConfigurationErrorFmt(
							progress,
							"Data_Directory",
							FormattableStringFactory.Create("<{0}> Tag CANNOT Empty, Please Confirm!", nName));
				}
			}
			else
			{
				// The message shows the combined path, with PathManager.PathDataBase standing in
				// when the base directory is null; a null progress reports nothing.
				string fileName = PathUtil.Combine(baseDirectory ?? PathManager.PathDataBase, relFile);
				if (progress != null)
				{
					MessageUtil.ConfigurationErrorFmt(
							progress,
							"Data_Directory",
							FormattableStringFactory.Create("{0} <{1}> Tag Invalid, Please Make Sure On Read.", fileName, nName));
				}
			}
		}
		private static bool ReadToInt(XElement xe, string tag, out int ret)
		{
			ret = default;
			var value = xe.Element(tag)?.Value;
			// NumberStyles.Integer with the invariant culture accepts surrounding whitespace and a
			// sign, so " 1 " parses as 1 while "1.0" fails. A missing or unparsable element
			// returns false with ret 0.
			return value is not null && int.TryParse(
					value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ret);
		}
		private static vec3d_t ReadVector3d(XElement xe, string tag)
		{
			var ele = xe.Element(tag)?.Elements(XN.Vector3d).FirstOrDefault();
			// Only the first Vector3d child is read; a missing tag or child gives the zero vector
			// instead of an error.
			return ele is not null ? vec3d_t.ParseByCsv(ele.Value) : vec3d_t.Zero;
		}


		#endregion

	}
}
