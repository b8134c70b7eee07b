/*
 * Models a tool holder as a solid of revolution built from a cylindroid profile, mounted between a
 * spindle anchor and a cutter anchor. The default constructor builds the mount assembly, both
 * anchors and a branch whose static translation runs from spindle to cutter; assigning a new
 * Cylindroid recomputes that translation from the profile's Z span. Geometry and polar resolution
 * live in one owned Solid, which display, collision, bounding-box and cache calls all go through.
 * Changing the resolution replaces and disposes that Solid. XML loading and saving use the same
 * child element layout, so a saved holder reads back with its profile and resolution.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

using App.Localization;
using Hi.Collision;
using Hi.Collisions;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

#nullable enable

namespace Hi.NcMech.Holders
{

	/// <summary>
	/// <para>回転断面円錐形状をもつホルダ。</para>
	/// <para>Holder whose shape is given by a cylindroid.</para>
	/// </summary>
	[DisplayName( "Cylindroid Holder" )]
	public class CylindroidHolder :
		IHolder,
		ITopo,
		IGetAsmb,
		IGetTopoIndex,
		IGetAnchor,
		IGetAnchoredDisplayeeList,
		IAnchoredDisplayee,
		IDisplayee,
		IExpandToBox3d,
		IMakeXmlSource,
		IAbstractNote,
		IGetFletchMount,
		IAnchoredCollidableBased,
		IDuplicate,
		INameNote,
		IAnchoredCollidabled,
		IGetCollidable,
		IGetSolid,
		IDisposable,
		IAnchoredCollidableLeaf,
		IAnchoredCollidableNode,
		ICollidable,
		IClearCache
	{
		/// <summary>
		/// Owned solid holding both the cylindroid geometry and its polar resolution; it is
		/// replaced when the resolution changes and disposed with the holder.
		/// </summary>
		private Hi.NcMech.Solids.Solid? solid;
		private string? name;
		private string? note;

		/// <summary>
		/// XML からの生成関数を登録する。
		/// </summary>
		/// <param name="factory">
		/// 登録先。 null の場合は <see cref="XFactory.Default"/>。
		/// </param>
		public static void Reg( XFactory? factory = null )
		{
			// The Cylindroid and Solid generators are registered before this type's entries so
			// nested elements can be generated. TryAdd keeps any entry already present, so calling
			// Reg twice is harmless.
			factory ??= XFactory.Default;
			Cylindroid.Reg( factory );
			Solids.Solid.Reg( factory );
			factory.Generators.TryAdd( CylindroidHolder.XName, ( e, d, g, p, _ ) => new CylindroidHolder( e, d, g, p ) );
			factory.Generators.TryAdd( StringTable.arq(), ( e, d, g, p, _ ) => new CylindroidHolder( e, d, g, p ) );
		}

		/// <summary>
		/// XElement からの生成。
		/// </summary>
		/// <param name="src">XElement。</param>
		/// <param name="baseDirectory">
		/// XML ファイル参照解決のために必要な情報。
		/// XML ファイルの格納ディレクトリを明示する。
		/// </param>
		/// <param name="relFile">
		/// XML ファイル参照解決のための相対ファイル位置。
		/// </param>
		/// <param name="progress">
		/// 処理進捗表示のためのオブジェクト。
		/// </param>
		public CylindroidHolder(
			XElement src,
			string? baseDirectory,
			string? relFile,
			IProgress<IMessage>? progress )
			: this()
		{ // Name, Note
			((INameNote)this).SetNameNote( src );

			// Setting the geometry through the property also recomputes the branch translation
			// from the loaded profile.
			this.Cylindroid = XFactory.Gen<Hi.Geom.Cylindroid>(
				src.Element( Cylindroid.XName ),
				baseDirectory,
				progress );
			// A missing resolution element, or one with no child, keeps the default resolution
			// from the field initializer.
			var polarResolution2dsSrc = src.Element( StringTable.arR() );
			if( polarResolution2dsSrc is null ) return;
			var src1 = polarResolution2dsSrc.GetFirstChildElement();
			if( src1 is null ) return;
			src1.SelfInvoke( SetPolarResolution2d );
		}
		/// <summary>
		/// XML ソース入出力
		/// </summary>
		/// <param name="baseDirectory">
		/// 図形・ツール・モーション・ファイル等の格納フォルダパス。
		/// XML ソースをファイルで保存する場合など、ファイル参照が指定される場合があり、
		/// そのための情報。
		/// 例えば SomethingGeom の場合はその図形（３Ｄ）ファイルの格納フォルダパス。
		/// 下位の参照先に、優先フォルダがあれば、そちらを使用する。
		/// </param>
		/// <param name="exhibitionOnly">
		/// 形状表示に必要な情報のみを出力する場合 true。
		/// ファイル入出力などはサポートされない場合がある。
		/// </param>
		public XElement MakeXmlSource(
			string? baseDirectory,
			string? relFile,
			bool exhibitionOnly
		)
		{
			var r = new XElement( CylindroidHolder.XName );
			r.Add( ((INameNote)this).GetNameNoteXElementList() );
			r.Add(
				Cylindroid?.MakeXmlSource( baseDirectory, null, exhibitionOnly )
			);
			// The resolution is wrapped in its own element, which is the layout the XML
			// constructor reads back through the first child element.
			r.Add( new XElement( StringTable.arR(), PolarResolution2d?.ToXElement() ) );
			return r;
		}

		/// <summary>
		/// 回転断面円錐デフォルトコンストラクタ。
		/// </summary>
		public CylindroidHolder()
		{
			// Mounts and anchors must exist before the branch, which links the spindle anchor
			// (fletch) to the cutter anchor (tail).
			this.mounts = new Asmb( StringTable.arr() );
			this.spindleMount = new Anchor( this.mounts, StringTable.arS() );
			this.cutterMount = new Anchor( this.mounts, StringTable.ars() );
			this.branch = new Branch(
				GetFletchMount(), GetTailMount(), new StaticTranslation()
			);

			// The default profile runs from Z 40 to Z 80 at radius 3. It is stored with SetSolid
			// rather than the Cylindroid setter, so the branch translation is not recomputed here.
			this.SetSolid( new Hi.NcMech.Solids.Solid(
				new Cylindroid(
					new[]{
						new PairZr( 40, 3 ), new PairZr( 80, 3 )
					}
				),
				PolarResolution2d )
			);
		}
		/// <summary>
		/// Instance field initializers run before constructor bodies, so the default constructor
		/// can already pass this resolution of 0.5 and 5 degrees to its solid.
		/// </summary>
		private PolarResolution2d polarResolution2d = new PolarResolution2d( 0.5, MathUtil.ToRad( 5 ) );

		/// <summary>
		/// ホルダ複製生成
		/// </summary>
		public object Duplicate( params object?[]? res )
		{
			// Starts from a fresh default holder, then copies the profile and the text fields. The
			// resolution setter rebuilds the new solid only if the resolution differs from the
			// default.
			return new CylindroidHolder {
				  Cylindroid = new Cylindroid( this.Cylindroid ),
				  Name = Name,
				  Note = Note,
				  PolarResolution2d = PolarResolution2d
			};
		}




		/// <summary>
		/// 指定された回転断面円錐で生成。
		/// </summary>
		public CylindroidHolder(
			Cylindroid? cylindroid
		)
			: this()
		{
			this.Cylindroid = cylindroid;
		}

		/// <summary>
		/// 抽象ノート＝簡単な説明
		/// </summary>
		public string AbstractNote
		{
			get
			{
				// Returns null when there is no geometry and a fixed text for an empty profile.
				// Otherwise it reports length and diameter: for the default profile, length 80 -
				// 40 = 40 and diameter 3 * 2 = 6.
				var zs = Cylindroid?.PairZrs;
				if( zs is null ) return null!;
				if( !zs.Any() ) return StringTable.arT();
				var length = zs.Last().Z - zs.First().Z;
				var max = zs.Select( static r => r.R ).Max();

				return $"{StringTable.CachedText323()}{length.ToString( StringTable.ft() )}{StringTable.art()}{(max * 2).ToString( StringTable.ft() )}";
			}
		}
		/// <summary>
		/// 回転断面円錐幾何動作
		/// </summary>
		public Hi.Geom.Cylindroid? Cylindroid
		{
			get => this.GetSolidCore().Geom as Hi.Geom.Cylindroid;
			set
			{
				// Assigning the geometry already held skips both the store and the translation
				// update.
				if( this.GetSolidCore().Geom == value ) return;

				this.GetSolidCore().Geom = value;

				updateTransformer();
			}
		}

		/// <summary>
		/// 回転断面円錐の長さに応じて、表示位置設定を更新。
		/// </summary>
		private void updateTransformer()
		{
			var zs = this.Cylindroid?.PairZrs;
			// Only the first and last Z are used, so the profile is taken as ordered in Z. For
			// 40..80 the cutter anchor sits at Z -40 from the spindle anchor; an empty or missing
			// profile gives 0.
			var dim = zs is null || zs.Count is 0
				? 0
				: -(zs.Last().Z - zs.First().Z);

			// The cast relies on the constructor having given the branch a StaticTranslation. Only
			// Z is overwritten, so X and Y offsets are kept.
			var trans = (this.Branch.Transformer as StaticTranslation)!;
			trans.Trans = new( trans.Trans.x, trans.Trans.y, dim );
		}
		/// <summary>
		/// 回転断面円錐設定に応じたポジション調整など
		/// </summary>
		public void UpdateByCylindroid()
		{
			// Call after editing the existing cylindroid in place, since the property setter only
			// reacts when a different object is assigned.
			updateTransformer();
			this.GetSolidCore().UpdateByContent();
		}

		private void SetSolid( Hi.NcMech.Solids.Solid? src ) => this.solid = src;
		private Hi.NcMech.Solids.Solid? GetSolidCore() => solid;
		/// <summary>
		/// <see cref="IGetSolid"/> インターフェース
		/// </summary>
		public Hi.NcMech.Solids.Solid? GetSolid() => this.GetSolidCore();

		/// <summary>
		/// 名前
		/// </summary>
		public string? Name
		{
			get => name;
			set => name = value;
		}
		/// <summary>
		/// 補足情報
		/// </summary>
		public string? Note
		{
			get => note;
			set => note = value;
		}

		/// <summary>
		/// <see cref="IExpandToBox3d"/> インターフェース
		/// </summary>
		public void ExpandToBox3d( ref box3d_t dst )
		{
			this.Cylindroid?.ExpandToBox3d( ref dst );
		}

		/// <summary>
		/// <see cref="Hi.Disp.IDisplayee"/> インターフェース
		/// </summary>
		public void Display( Bind bind )
		{
			// Every push of the holder theme color must be matched by the pop below, even when
			// there is no solid.
			bind.PushColorByRgbOffset( IHolder.ThemeColor );
			GetSolid()?.Display( bind );
			bind.PopColor();
		}


		private Asmb mounts;
		private Anchor spindleMount;
		private Anchor cutterMount;
		private Asmb Mounts => this.mounts;
		/// <summary>
		/// スピンドル取付座標
		/// </summary>
		public Anchor SpindleMount => this.spindleMount;
		/// <summary>
		/// カッタ取付座標
		/// </summary>
		public Anchor CutterMount => this.cutterMount;
		/// <summary>
		/// Geometry, the anchored displayee and the collision anchor all resolve to the cutter
		/// mount.
		/// </summary>
		public Anchor GeomAnchor => this.CutterMount;
		/// <summary>
		/// <see cref="ITopo"/> インターフェース<br/>
		/// 極座標設定で変更されないノードアンカ
		/// </summary>
		public Anchor GetFletchMount() => this.SpindleMount;
		/// <summary>
		/// <see cref="ITopo"/> インターフェース<br/>
		/// 極座標設定で変更されるノードアンカ
		/// </summary>
		public Anchor GetTailMount() => this.CutterMount;


		private Branch branch;
		public Branch Branch => this.branch;

		/// <summary>
		/// 固有の位相情報と変形関数を持つリーフ。変形する３Ｄ要素のアンカーと、それのインターフェース。
		/// リーフ作成者は、必ず、 <see cref="ITopo"/> を実現し、かつ
		/// <see cref="Branch"/> を保持することに注意する（アンカー操作する位置変更に必要）。
		/// </summary>
		/// <returns>一つ以上。*この表示物* が、ノード間の枝であればノード数。</returns>
		public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
			=> [ new AnchoredDisplayee( this.GetAnchor(), this.GetSolidCore() ) ];
		/// <inheritdoc cref="ITopo.GetAnchor"/>
		public Anchor GetAnchor() => this.GetTailMount();
		/// <inheritdoc cref="ITopo.GetAsmb"/>
		public Asmb GetAsmb() => this.mounts;


		/// <summary>
		/// <see cref="Hi.Collisions.IHitable"/> インターフェース
		/// </summary>
		public string CollidableName => StringTable.ng();

		/// <summary>
		/// ローカル原点基準での位相幾何情報。
		/// </summary>
		public PolarResolution2d PolarResolution2d
		{
			get => this.polarResolution2d;
			set
			{
				// The field is updated before the comparison, so the getter reports the new value
				// even when no rebuild happens.
				this.polarResolution2d = value;
				var solid = this.GetSolidCore();
				var prior = solid.PolarResolution2d;
				// A rebuild is skipped when both resolutions are null or when both linear and
				// angular values match exactly.
				if( prior is null && value is null )
				{ // 前後確認
					return;
				}
				else if( prior is not null && value is not null
					&& prior.LinearResolution_mm == value.LinearResolution_mm
					&& prior.AngleResolution_rad == value.AngleResolution_rad
				)
				{ // 前後確認
					return;
				}

				// The new solid keeps the geometry and color. The old one is disposed only after
				// the holder points at its replacement.
				this.SetSolid( new Hi.NcMech.Solids.Solid( solid.Geom, value ) { Rgb = solid.Rgb } );
				solid.Dispose();
			}
		}

		/// <summary>
		/// <see cref="IAnchoredCollidabled"/> インターフェース<br/>
		/// 形状崩さず移動配置導く座標を返す
		/// </summary>
		public Anchor GetCollidableAnchor() => this.GeomAnchor;
		/// <summary>
		/// <see cref="IGetCollidable"/> インターフェース<br/>
		/// 衝突形状に与する幾何情報<br/>
		/// 原点が合っていることを前提とする
		/// </summary>
		public ICollidable GetCollidable() => this.GetSolidCore();
		/// <summary>
		/// <see cref="IAnchoredCollidableLeaf"/> インターフェース
		/// </summary>
		public IAnchoredCollidableNode? GetAnchoredCollidableNode()
			=> this;
		/// <summary>
		/// <see cref="ICollidable"/> インターフェース
		/// </summary>
		public ICollidee? GetCollidee()
			=> this.GetSolidCore()?.GetCollidee();


		#region IDisposable Support
		protected virtual void Dispose( bool disposing )
		{
			if( !disposedValue )
			{
				if( disposing )
				{
					// The guard flag makes repeated Dispose calls dispose the solid only once.
					this.GetSolidCore()!.Dispose();
				}

				disposedValue = true;
			}
		}

		// このコードは、破棄可能パターンを正しく実装できるように追加されました。
		public void Dispose()
		{
			// このコードを変更しないでください。クリーンアップ コードを Dispose(Boolean) メソッドに入力します
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		private bool disposedValue = false;
		#endregion

		/// <summary>
		/// Same string source as the assembly name in the default constructor; used as the root
		/// element name and as a registration key.
		/// </summary>
		public static string XName = StringTable.arr();
		/// <inheritdoc cref="IClearCache.ClearCache"/>
		public void ClearCache() => ((IClearCache)this.GetSolidCore()!).ClearCache();

		/// <summary>
		/// Returns the assigned value so it can be passed to SelfInvoke as a function.
		/// </summary>
		private PolarResolution2d SetPolarResolution2d( XElement src )
			=> PolarResolution2d = new PolarResolution2d( src );
	}
}
#nullable restore
