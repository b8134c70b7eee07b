/*
 * Holds a machine's controller parameters in three dictionaries: system values keyed by parameter
 * id, per-axis doubles, and per-axis integers keyed by id then axis name. It serves home position,
 * axis type, rapid rate and stroke limits as views over those dictionaries at ids the dialect
 * subclass supplies. Spindle direction and M-code queries all read one M-code declaration map.
 * ReadXml and WriteXml convert the whole state to and from an element, and CopyParamsTo gives
 * another instance independent containers.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using DrameLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Hi.NcParsers.Dependencys {

	/// <summary>
	/// 机械参数表共用基类：三层参数容器（SystemParams / AxisParams / IntAxisParams）、
	/// 原点、轴类型、快速移动速度、行程限位、主轴转向与 M 代码登记，以及共用的 XML 读写。
	/// 方言子类只需提供参数编号与编号属性名。
	/// </summary>
	public abstract class ControllerParameterTableBase : INcDependency, IMakeXmlSource,
			IHomeMcConfig, IMachineAxisConfig, IRapidFeedrateConfig,
			IStrokeLimitConfig, ISpindleControlConfig, IMCodeDeclarationConfig,
			IToolChangeTriggerConfig {

		// ===== 方言子类提供的参数编号 =====

		protected abstract int AxisTypeParamId { get; }
		protected abstract int ReferencePositionParamId { get; }
		/// <summary>
		/// Returning null means the dialect has no rapid-rate parameter: the getters then return
		/// the defaults, HasRapidRate is false, and the setters and ConfigureRotaryAxis store
		/// nothing.
		/// </summary>
		protected virtual int? RapidRateParamId => null;
		/// <summary>
		/// When either limit id is null, that limit reads as null, so HasTravelUnderOneTurn is
		/// false and IsModularRotary is true for every rotary axis.
		/// </summary>
		protected virtual int? StrokeLimitPosParamId => null;
		protected virtual int? StrokeLimitNegParamId => null;

		/// <summary>
		/// 各参数元素的编号属性名，由方言子类提供。
		/// </summary>
		protected abstract string IdAttributeName { get; }

		/// <summary>由各子类序列化为 XML。</summary>
		public abstract XElement MakeXmlSource(string baseDirectory, string relFile,
			bool exhibitionOnly);

		// ===== 快速移动速度 =====

		/// <summary>
		/// 未登录快速移动速度时线性轴的缺省值（mm/min）。
		/// </summary>
		public const double DefaultLinearRapidRate_mmdmin = 20000.0;

		/// <summary>未登录快速移动速度时旋转轴的缺省值（°/min）。</summary>
		public const double DefaultRotaryRapidRate_degdmin = 36000.0;

		/// <summary>判定行程是否不足一圈时预留的余量（°）。</summary>
		public const double FullTurnMargin_deg = 1.0;

		/// <summary>
		/// Falls back when the dialect has no rapid id, the id has no axis dictionary, or the axis
		/// is absent; a stored 0 is returned as 0, not replaced by the fallback.
		/// </summary>
		private double RapidRate(string axisName, double fallback) {
			if (RapidRateParamId is int id
					&& AxisParams.TryGetValue(id, out var axisDict)
					&& axisDict.TryGetValue(axisName, out double value)) {
				return value;
			}

			return fallback;
		}

		public double GetLinearAxisRapidRate_mmdmin(string axisName)
			=> RapidRate(axisName, DefaultLinearRapidRate_mmdmin);

		public double GetRotaryAxisRapidRate_degdmin(string axisName)
			=> RapidRate(axisName, DefaultRotaryRapidRate_degdmin);

		/// <summary>
		/// 是否已登录该轴的快速移动速度；含 0 在内的任意登录值都算数。
		/// </summary>
		public bool HasRapidRate(string axisName)
			=> RapidRateParamId is int id
				&& AxisParams.TryGetValue(id, out var axisDict)
				&& axisDict.ContainsKey(axisName);

		/// <summary>
		/// Linear and rotary setters share this write because both units live under the same
		/// parameter id; which unit applies depends only on which getter reads it.
		/// </summary>
		private void WriteRapidRate(string axisName, double value) {
			if (RapidRateParamId is int id) {
				AxisParam(id)[axisName] = value;
			}
		}

		public void SetLinearAxisRapidRate_mmdmin(string axisName, double value)
			=> WriteRapidRate(axisName, value);

		public void SetRotaryAxisRapidRate_degdmin(string axisName, double value)
			=> WriteRapidRate(axisName, value);

		// ===== 轴行程限位 =====

		public double? GetPositiveLimit(string axisName) {
			if (StrokeLimitPosParamId is int id
					&& AxisParams.TryGetValue(id, out var axisDict)
					&& axisDict.TryGetValue(axisName, out double value)) {
				return value;
			}

			return null;
		}

		public double? GetNegativeLimit(string axisName) {
			if (StrokeLimitNegParamId is int id
					&& AxisParams.TryGetValue(id, out var axisDict)
					&& axisDict.TryGetValue(axisName, out double value)) {
				return value;
			}

			return null;
		}

		/// <summary>
		/// Writes through AxisParam, which creates the id's axis dictionary on first use; with no
		/// dialect id the value is dropped silently.
		/// </summary>
		public void SetPositiveLimit(string axisName, double value) {
			if (StrokeLimitPosParamId is int id) {
				AxisParam(id)[axisName] = value;
			}
		}

		public void SetNegativeLimit(string axisName, double value) {
			if (StrokeLimitNegParamId is int id) {
				AxisParam(id)[axisName] = value;
			}
		}

		// ===== 参数可读名解释 =====

		public virtual string DescribeSystemParam(int paramId) => null;

		public virtual string DescribeAxisParam(int paramId) {
			if (paramId == ReferencePositionParamId) {
				return StringTable.RefPos();
			}

			// Comparing an int with a null int? is false, so a dialect without rapid or limit ids
			// never matches here and falls through to null.
			if (paramId == RapidRateParamId) {
				return StringTable.FastFeed();
			}

			if (paramId == StrokeLimitPosParamId) {
				return StringTable.PosLimit();
			}

			if (paramId == StrokeLimitNegParamId) {
				return StringTable.NegLimit();
			}

			// 未知参数返回 null。
			return null;
		}

		public virtual string DescribeIntAxisParam(int paramId) {
			if (paramId == AxisTypeParamId) {
				return StringTable.AxisType();
			}

			return null;
		}

		/// <summary>
		/// 行程限位参数仅作存储，不在参数台登记。子类可覆写。
		/// </summary>
		public virtual bool IsStorageKeyOnly(int paramId)
			=> paramId == StrokeLimitPosParamId || paramId == StrokeLimitNegParamId;

		// ===== 三层参数容器 =====

		/// <summary>系统参数（ParamId → 值）。</summary>
		public Dictionary<int, double> SystemParams { get; set; }
			= new Dictionary<int, double>();

		/// <summary>轴参数（ParamId → 轴名 → 值）。</summary>
		public Dictionary<int, Dictionary<string, double>> AxisParams { get; set; }
			= new Dictionary<int, Dictionary<string, double>>();

		/// <summary>整型轴参数（ParamId → 轴名 → 值）。</summary>
		public Dictionary<int, Dictionary<string, int>> IntAxisParams { get; set; }
			= new Dictionary<int, Dictionary<string, int>>();

		/// <summary>取得单个参数的轴字典，不存在时新建。</summary>
		public Dictionary<string, double> AxisParam(int paramId)
			=> AxisParams.GetOrCreate(paramId);

		public Dictionary<string, int> IntAxisParam(int paramId)
			=> IntAxisParams.GetOrCreate(paramId);

		#region IHomeMcConfig

		/// <summary>
		/// AxisParam creates an empty dictionary for the reference id even on this read, so a
		/// lookup can add an id with no axes; WriteXml emits nothing for it.
		/// </summary>
		public double? GetHomePosition(string axisName) {
			return AxisParam(ReferencePositionParamId).TryGetValue(axisName, out double value)
				? value
				: (double?)null;
		}

		public void SetHomePosition(string axisName, double value) {
			AxisParam(ReferencePositionParamId)[axisName] = value;
		}

		#endregion

		#region IMachineAxisConfig

		/// <summary>
		/// Axis names come only from the axis-type parameter, so an axis with a home position or
		/// rapid rate but no type is not listed.
		/// </summary>
		public IEnumerable<string> AxisNames =>
			IntAxisParams.TryGetValue(AxisTypeParamId, out var dict)
				? dict.Keys
				: Array.Empty<string>();

		/// <summary>
		/// Both Rotary and ModularRotary count as rotary; a missing axis reads as not rotary.
		/// </summary>
		public bool IsRotaryAxis(string axisName) {
			return IntAxisParam(AxisTypeParamId).TryGetValue(axisName, out int v)
				&& (v == (int)AxisType.Rotary || v == (int)AxisType.ModularRotary);
		}

		/// <summary>
		/// 模数轴：回转轴且未登录不足一圈的有限行程。判据见 HasTravelUnderOneTurn。
		/// </summary>
		public virtual bool IsModularRotary(string axisName)
			=> IsRotaryAxis(axisName) && !HasTravelUnderOneTurn(axisName);

		/// <summary>
		/// 正负行程限位均已登录且为有限值时，判定行程是否不足一圈（预留 FullTurnMargin_deg）；
		/// 未登录行程（含非有限值）返回 false。
		/// </summary>
		protected bool HasTravelUnderOneTurn(string axisName) {
			// Limits that are NaN or infinite, or with max not above min, are treated as
			// unregistered.
			if (GetPositiveLimit(axisName) is double max
					&& GetNegativeLimit(axisName) is double min
					&& double.IsFinite(max) && double.IsFinite(min)
					&& max > min) {
				// Example: limits +180 and -90 give 270 < 359, so travel is under one turn and the
				// axis is not modular; +180 and -180 give 360, which is not below 359, so it is
				// modular.
				return max - min < 360.0 - FullTurnMargin_deg;
			}

			return false;
		}

		public void SetAxis(string axisName, AxisType type) {
			IntAxisParam(AxisTypeParamId)[axisName] = (int)type;
		}

		/// <summary>
		/// Strips the axis from every integer and double axis parameter but leaves empty per-id
		/// dictionaries in place; system parameters and M-code declarations are not touched.
		/// </summary>
		public void RemoveAxis(string axisName) {
			foreach (var paramDict in AxisParams.Values) {
				paramDict.Remove(axisName);
			}

			foreach (var intParamDict in IntAxisParams.Values) {
				intParamDict.Remove(axisName);
			}
		}

		/// <summary>
		/// Stores the type as plain Rotary; whether the axis is then modular is still decided by
		/// the stroke limits.
		/// </summary>
		public void ConfigureRotaryAxis(string axisName,
				double homePosition_deg = 0.0,
				double rapidRate_degdmin = DefaultRotaryRapidRate_degdmin) {
			SetAxis(axisName, AxisType.Rotary);
			SetHomePosition(axisName, homePosition_deg);
			if (RapidRateParamId is int id) {
				AxisParam(id)[axisName] = rapidRate_degdmin;
			}
		}

		#endregion

		#region IMCodeDeclarationConfig

		public Dictionary<string, MCodeEffects> MCodeDeclarations { get; set; }
			= new Dictionary<string, MCodeEffects>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Lookups and the interface view go through this overridable property, whereas edits,
		/// SpindleDirectionCodes and XML writing use MCodeDeclarations directly, so an override
		/// changes what queries see but not what is stored.
		/// </summary>
		protected virtual IReadOnlyDictionary<string, MCodeEffects> EffectiveMCodeDeclarations =>
			MCodeDeclarations;

		IReadOnlyDictionary<string, MCodeEffects> IMCodeDeclarationConfig.MCodeDeclarations =>
			EffectiveMCodeDeclarations;

		public bool TryGetMCodeEffects(string mCode, out MCodeEffects effects) {
			return EffectiveMCodeDeclarations.TryGetValue(mCode, out effects);
		}

		/// <summary>
		/// Stores a clone rather than the caller's instance; a null effects argument throws instead
		/// of registering an empty entry.
		/// </summary>
		public void DeclareMCode(string mCode, MCodeEffects effects) {
			MCodeDeclarations[mCode] = effects?.Clone()
				?? throw new ArgumentNullException(StringTable.EffectsSetting());
		}

		public void RemoveMCodeDeclaration(string mCode) {
			MCodeDeclarations.Remove(mCode);
		}

		public virtual bool ToolWordTriggersChange { get; set; } = false;

		#endregion

		#region ISpindleControlConfig

		/// <summary>只读：由 MCodeDeclarations 中 SpindleDirection 不为空的条目派生。</summary>
		public IReadOnlyDictionary<string, SpindleDirection> SpindleDirectionCodes =>
			MCodeDeclarations
				.Where(d => d.Value.SpindleDirection.HasValue)
				.ToDictionary(d => d.Key, d => d.Value.SpindleDirection.Value,
					StringComparer.OrdinalIgnoreCase);

		/// <summary>是否登记为纯主轴转向。</summary>
		public bool TryResolveDirection(string mCode, out SpindleDirection direction) {
			// Only entries whose sole meaning is a direction resolve here; a code that also
			// changes tools or sets coolant returns false even though it has a direction.
			if (EffectiveMCodeDeclarations.TryGetValue(mCode, out var effects)
					&& effects.IsSpindleDirectionOnly) {
				direction = effects.SpindleDirection.Value;
				return true;
			}

			direction = default;
			return false;
		}

		/// <summary>
		/// Updates an existing entry in place, keeping its tool-change, coolant and note values,
		/// and creates a new effects object only when the code is unknown.
		/// </summary>
		public void ConfigureSpindleDirectionCode(string mCode, SpindleDirection direction) {
			if (!MCodeDeclarations.TryGetValue(mCode, out var effects)) {
				MCodeDeclarations[mCode] = effects = new MCodeEffects();
			}

			effects.SpindleDirection = direction;
		}

		public void RemoveSpindleDirectionCode(string mCode) {
			if (!MCodeDeclarations.TryGetValue(mCode, out var effects)) {
				return;
			}

			effects.SpindleDirection = null;
			// 转向登录清空后若已无其他含义，整条登记一并移除，不留中性条目。
			if (effects.IsEmpty) {
				MCodeDeclarations.Remove(mCode);
			}
		}

		#endregion

		// ===== 共用 XML 读写 helper =====

		protected void ReadXml(XElement src) {
			// 系统参数段
			foreach (XElement paramElem in src.Elements(StringTable.CachedText20())) {
				// Each system element must carry both the id and the value attribute; a missing
				// one makes the .Value access throw.
				int paramId = int.Parse(paramElem.Attribute(IdAttributeName).Value);
				double v = XmlConvert.ToDouble(paramElem.Attribute(StringTable.aValue()).Value);
				SystemParams[paramId] = v;
			}

			foreach (XElement paramElem in src.Elements(StringTable.aAxisParam())) {
				int paramId = int.Parse(paramElem.Attribute(IdAttributeName).Value);
				string axisName = paramElem.Attribute(StringTable.aName()).Value;
				// The data-type attribute written by WriteXml for integer entries routes them back
				// to IntAxisParams; elements without it are read as doubles.
				if (paramElem.Attribute(StringTable.aDataType())?.Value == StringTable.vInt()) {
					IntAxisParam(paramId)[axisName] = int.Parse(paramElem.Attribute(StringTable.aValue()).Value);
				} else {
					AxisParam(paramId)[axisName] = XmlConvert.ToDouble(paramElem.Attribute(StringTable.aValue()).Value);
				}
			}

			// 纯转向码
			foreach (XElement reg in src.Elements(StringTable.aSpindleCodeDeclaration())) {
				// Entries with an unparseable direction are skipped; read before full
				// declarations, so a later full declaration for the same code replaces this one.
				if (Enum.TryParse(reg.Attribute(StringTable.aSpindleDir())?.Value, out SpindleDirection dir)) {
					ConfigureSpindleDirectionCode(reg.Attribute(StringTable.aMCode()).Value, dir);
				}
			}

			foreach (XElement declaration in src.Elements(StringTable.aMCodeDeclaration())) {
				string toolChange = declaration.Attribute(StringTable.CachedString793())?.Value;
				bool isToolChange = false;
				// A tool-change attribute that is present but not a valid boolean causes the whole
				// declaration to be skipped; an absent one means false.
				if (toolChange is null || bool.TryParse(toolChange, out isToolChange)) {
					string direction = declaration.Attribute(StringTable.aDeclarationDir())?.Value;
					SpindleDirection directionMode = default;
					if (direction is null
							|| Enum.TryParse(direction, out directionMode)) {
						var effects = new MCodeEffects {
							IsToolChange = isToolChange,
							SpindleDirection = direction is null
								? (SpindleDirection?)null
								: directionMode,
							CoolantMode = declaration.Attribute(StringTable.CachedText219())?.Value,
							UnmodeledNote = declaration.Attribute(StringTable.aUnmodeled())?.Value
						};
						// Assignment replaces any earlier entry for the same code, whether from a
						// spindle element or a duplicate declaration; case is ignored by the map's
						// comparer.
						MCodeDeclarations[declaration.Attribute(StringTable.aMCode()).Value] = effects;
					}
				}
			}

			// When the element or attribute is absent or not a boolean, the current
			// ToolWordTriggersChange value is kept.
			if (bool.TryParse(src.Element(StringTable.aSpindleControl())?.Attribute(
					StringTable.aToolChangeTrigger())?.Value, out bool toolWordTriggersChange)) {
				ToolWordTriggersChange = toolWordTriggersChange;
			}
		}

		protected XElement WriteXml(string xName) {
			XElement xSource = new XElement(xName);

			// 系统参数段
			foreach (var pair in SystemParams.OrderBy(p => p.Key)) {
				// Ordering by id, then by axis name, makes the output order stable whatever order
				// the dictionaries were filled in.
				xSource.Add(new XElement(StringTable.CachedText20(),
					new XAttribute(IdAttributeName, pair.Key),
					new XAttribute(StringTable.aValue(), pair.Value)));
			}

			// 轴参数段
			foreach (var paramPair in AxisParams.OrderBy(p => p.Key)) {
				foreach (var axisPair in paramPair.Value.OrderBy(a => a.Key)) {
					xSource.Add(new XElement(StringTable.aAxisParam(),
						new XAttribute(IdAttributeName, paramPair.Key),
						new XAttribute(StringTable.aName(), axisPair.Key),
						new XAttribute(StringTable.aValue(), axisPair.Value)));
				}
			}

			// 整型轴参数段
			foreach (var paramPair in IntAxisParams.OrderBy(p => p.Key)) {
				foreach (var axisPair in paramPair.Value.OrderBy(a => a.Key)) {
					// The data-type marker is what lets ReadXml tell these integer values from
					// doubles under the same element name.
					xSource.Add(new XElement(StringTable.aAxisParam(),
						new XAttribute(IdAttributeName, paramPair.Key),
						new XAttribute(StringTable.aName(), axisPair.Key),
						new XAttribute(StringTable.aValue(), axisPair.Value),
						new XAttribute(StringTable.aDataType(), StringTable.vInt())));
				}
			}

			// M 代码登记
			foreach (var pair in MCodeDeclarations.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) {
				MCodeEffects effects = pair.Value;
				// Direction-only entries are written in the short spindle form, which ReadXml
				// turns back into the same direction-only entry.
				if (effects.IsSpindleDirectionOnly) {
					// 纯转向码写成独立元素。
					xSource.Add(new XElement(StringTable.aSpindleCodeDeclaration(),
						new XAttribute(StringTable.aMCode(), pair.Key),
						new XAttribute(StringTable.aSpindleDir(), effects.SpindleDirection.Value)));
				} else {
					XElement xDeclaration = new XElement(StringTable.aMCodeDeclaration(),
						new XAttribute(StringTable.aMCode(), pair.Key));
					if (effects.IsToolChange) {
						// Only true is written; an absent attribute reads back as false, so the
						// flag round-trips.
						xDeclaration.Add(new XAttribute(StringTable.CachedString793(), true));
					}
					if (effects.SpindleDirection is SpindleDirection direction) {
						xDeclaration.Add(new XAttribute(StringTable.aDeclarationDir(), direction));
					}
					if (!string.IsNullOrEmpty(effects.CoolantMode)) {
						xDeclaration.Add(new XAttribute(StringTable.CachedText219(), effects.CoolantMode));
					}
					if (!string.IsNullOrEmpty(effects.UnmodeledNote)) {
						xDeclaration.Add(new XAttribute(StringTable.aUnmodeled(), effects.UnmodeledNote));
					}
					xSource.Add(xDeclaration);
				}
			}

			// Written only when true; reading a source without it leaves the flag unchanged.
			if (ToolWordTriggersChange) {
				xSource.Add(new XElement(StringTable.aSpindleControl(),
					new XAttribute(StringTable.aToolChangeTrigger(), true)));
			}

			return xSource;
		}

		protected void CopyParamsTo(ControllerParameterTableBase target) {
			// Each level gets new dictionaries and each effects entry is cloned, so later edits on
			// the target do not change this instance's containers.
			target.SystemParams = new Dictionary<int, double>(SystemParams);
			target.AxisParams = AxisParams.ToDictionary(p => p.Key, p => new Dictionary<string, double>(p.Value));
			target.IntAxisParams = IntAxisParams.ToDictionary(p => p.Key, p => new Dictionary<string, int>(p.Value));
			target.MCodeDeclarations = MCodeDeclarations.ToDictionary(
					p => p.Key, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
			target.ToolWordTriggersChange = ToolWordTriggersChange;
		}
	}
}
