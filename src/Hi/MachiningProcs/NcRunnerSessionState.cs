using System;
using System.Collections.Generic;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// Holds the mutable state of an NC runner session: the file syntax layers and the
    /// parser/segmenter pipeline initialised from them. Long-lived hosts keep one session across
    /// many executions, so the pipeline is built once and then reused for each.
    /// </summary>
    public sealed
    class NcRunnerSessionState: IDisposable
    {
        /// <summary>
        /// The layered syntax tree: layer 0 is the raw syntax, each further layer the
        /// dependency-resolved view derived from it.
        /// </summary>
        public List<Common.Collections.LazyLinkedList<NcParsers.Syntaxs.SyntaxPiece>>? SyntaxPieceLayers { get; set; }

        /// <summary>
        /// 종속 관계 파싱·인라인 전개·소스 직선화를 거쳐 실제로 실행에 쓰이는 세그먼트 목록.
        /// </summary>
        public List<NcParsers.Dependencys.INcDependency>? EffectiveNcDependencyList { get; internal set; }

        /// <summary>
        /// 문법 파서들이 파싱한 문법을 기반으로 실제로 실행에 쓰이는 문법 목록.
        /// </summary>
        public List<NcParsers.Syntaxs.INcSyntax>? EffectiveNcSyntaxList { get; internal set; }

        /// <summary>
        /// 의미 파서들이 파싱한 의미를 기반으로 실제로 실행에 쓰이는 의미 목록.
        /// </summary>
        public List<NcParsers.Semantics.INcSemantic>? EffectiveNcSemanticList { get; internal set; }

        /// <summary>
        /// 초기화 파서들이 파싱한 초기화를 기반으로 실제로 실행에 쓰이는 초기화 목록.
        /// </summary>
        public List<NcParsers.Initializers.INcInitializer>? EffectiveNcInitializationList { get; internal set; }

        /// <summary>
        /// 실제로 실행에 쓰이는 세그먼터.
        /// </summary>
        public NcParsers.Segmenters.ISegmenter? EffectiveSegmenter { get; internal set; }

        /// <summary>
        /// 파서 파이프라인이 초기화되었는지 여부. 한 번 초기화되면 이후 실행에서는 재사용된다.
        /// </summary>
        public bool IsInitialized => this.SyntaxPieceLayers != null;

        private int BlockPlayOrdinalCounter;

        /// <summary>
        /// 이 세션에서 다음에 재생하는 블록의 재생 순번(0부터)을 꺼낸다. 순번은 세션 안에서
        /// 단조 증가로 발급되며 <see cref="Reset"/>에서 0으로 되돌아간다.
        /// </summary>
        /// <returns>발급된 순번.</returns>
        public int AllocateBlockPlayOrdinal()
        {
            return this.BlockPlayOrdinalCounter++;
        }

        /// <summary>
        /// 실행이 끝난 조각(<see cref="NcParsers.Syntaxs.SyntaxPiece"/>)의 도형을 확정(Freeze)할지 여부.
        /// 기본은 true이다. 거짓이면 조각을 확정하지 않는다.
        /// </summary>
        public bool FreezeExecutedPieces { get; set; } = true;

        /// <summary>
        /// 확정을 미루는 조각의 최대 개수. 버퍼에 이보다 많은 조각이 쌓이면 앞쪽 조각부터 확정한다.
        /// </summary>
        public static readonly int FreezeLagPieceCount = 16;

        private readonly Queue<NcParsers.Syntaxs.SyntaxPiece> DeferredFreezeBuffer = new Queue<NcParsers.Syntaxs.SyntaxPiece>();

        /// <summary>
        /// 실행된 조각을 지연 버퍼의 꼬리에 넣고, 버퍼가 <see cref="FreezeLagPieceCount"/>를 넘으면
        /// 앞쪽 조각부터 도형을 확정한다. <see cref="FreezeExecutedPieces"/>가 거짓이거나 조각이
        /// <see langword="null"/>이면 아무것도 하지 않는다.
        /// </summary>
        /// <param name="piece">실행된 조각.</param>
        public void DeferFreeze(NcParsers.Syntaxs.SyntaxPiece piece)
        {
            if (!this.FreezeExecutedPieces || piece == null)
            {
                return;
            }

            this.DeferredFreezeBuffer.Enqueue(piece);
            while (this.DeferredFreezeBuffer.Count > FreezeLagPieceCount)
            {
                this.DeferredFreezeBuffer.Dequeue().Freeze();
            }
        }

        /// <summary>
        /// 지연 버퍼에 남은 조각들을 모두 비운다. <see cref="FreezeExecutedPieces"/>가 참이면
        /// 꺼낸 조각의 도형을 확정한다.
        /// </summary>
        public void FlushDeferredFreezes()
        {
            while (this.DeferredFreezeBuffer.Count > 0)
            {
                var pending = this.DeferredFreezeBuffer.Dequeue();
                if (this.FreezeExecutedPieces)
                {
                    pending.Freeze();
                }
            }
        }

        /// <summary>
        /// 파이프라인을 초기화한 NC 러너.
        /// </summary>
        public Numerical.INcRunner? InitializedByNcRunner { get; internal set; }

        /// <summary>
        /// 이어서 재생할 때 쓰는 재개 상태. 설정되어 있지 않으면 <see langword="null"/>.
        /// </summary>
        public ResumeRequest? Resume { get; set; }

        /// <summary>
        /// 이어서 재생에 쓰는 재개 상태.
        /// </summary>
        /// <param name="ResetPending">초기화(리셋)가 대기 중인가.</param>
        /// <param name="StoppedPiece">재생이 멈춘 조각.</param>
        /// <param name="StoppedMidBlock">블록 중간에서 멈추었는가.</param>
        /// <param name="McByAxis">축별 기계좌표.</param>
        /// <param name="ProgramCl">프로그램 좌표계 원점. 설정되어 있지 않으면 <see langword="null"/>.</param>
        /// <param name="EquippedToolId">장착된 공구 번호.</param>
        /// <param name="SpindleSpeed_rpm">스핀들 속력. rpm.</param>
        /// <param name="SpindleDirection">스핀들 방향.</param>
        /// <param name="CoolantMode">절삭유(쿨런트) 상태.</param>
        public sealed
        record ResumeRequest(
            bool ResetPending,
            NcParsers.Syntaxs.SyntaxPiece? StoppedPiece,
            bool StoppedMidBlock,
            IReadOnlyDictionary<string, double> McByAxis,
            Geom.dvec3d_t? ProgramCl,
            int EquippedToolId,
            double SpindleSpeed_rpm,
            Numerical.SpindleDirection SpindleDirection,
            Numerical.CoolantMode CoolantMode)
        {
        }

        public void Reset()
        {
            if (this.SyntaxPieceLayers != null)
            {
                for (int layerIndex = this.SyntaxPieceLayers.Count - 1; layerIndex >= 0; layerIndex--)
                {
                    this.SyntaxPieceLayers[layerIndex]?.Dispose();
                }

                this.SyntaxPieceLayers = null;
            }

            this.DeferredFreezeBuffer.Clear();
            this.BlockPlayOrdinalCounter = 0;
            this.EffectiveNcDependencyList = null;
            this.EffectiveNcSyntaxList = null;
            this.EffectiveNcSemanticList = null;
            this.EffectiveNcInitializationList = null;
            this.EffectiveSegmenter = null;
            this.InitializedByNcRunner = null;
            this.Resume = null;
        }

        /// <summary>
        /// 이 세션을 폐기한다. <see cref="Reset"/>을 불러 층과 파이프라인을 해제한다.
        /// </summary>
        public void Dispose()
        {
            this.Reset();
        }
    }
}
