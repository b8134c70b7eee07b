namespace Hi.NcParsers;

using Hi.Licenses;
using Hi.MachiningProcs;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;

/// <summary>
/// NC 런타임 조합(Composition) 게이트.
/// 파이프라인 구성 단위(기본 제공 Segmenter/NcSyntax/NcSemantic/NcInit/NcDependency) 중
/// 외부 어셈블리에서 제공한(기본 제공 Runner 가 가지고 있지 않은) 항목이 포함되었는지를
/// 검사하고, core.dll 의 locker__composition_pass 로 1회 검증한다.
/// </summary>
/// <remarks>
/// 기본 Runner 로 실행했다면: 기본 제공 구성 단위만으로 조합된 실행이므로 검증·차단을 생략한다.
/// 커스텀 Runner(기본 Runner 가 가지고 있지 않은 Segmenter 등)로 실행했다면:
///   - 검증에 통과하면 사용자 지정 Runner 로 동작한다.
///   - 검증에 실패하면 기본 제공 Runner 로 대체하여 실행하고 시스템 오류를 표시한다.
/// </remarks>
public static class NcCompositionGate {
    /// <summary>
    /// 1회 검증 재진입 방지 플래그.
    /// async 흐름별 값으로 중첩에서도 상호 간섭이 없다.
    /// </summary>
    static readonly AsyncLocal<bool> _gatePass = new();

    /// <summary>
    /// 게이트 플래그를 켠 범위. Dispose 시 이전 값으로 되돌린다.
    /// </summary>
    sealed class CompositionScope(bool prev) : IDisposable {
        public void Dispose() => NcCompositionGate._gatePass.Value = prev;
    }

    internal static IDisposable EnterCompositionScope() {
        CompositionScope _r = new(_gatePass.Value);
        _gatePass.Value = true;
        return _r;
    }

    [System.Runtime.InteropServices.DllImport(
        "core.dll",
        EntryPoint = "locker__composition_pass",
        CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    static extern int locker__composition_pass(
        int foreignUnitCount, string foreignUnitNames);

    /// <summary>
    /// 기본 제공(프로그램 어셈블리) 형식 인지.
    /// 기본 제공 Runner 가 가지고 있는 형식 = 이 어셈블리에 정의된 형식.
    /// 그 외(다른 어셈블리에서 온 형식)는 외부 형식이다.
    /// </summary>
    public static bool IsBuiltIn(Type unitType) =>
        unitType != null &&
        unitType.Assembly == typeof(NcCompositionGate).Assembly;

    /// <summary>
    /// 실행 러너에서 조합에 참여하는 모든 구성 단위를 모은다.
    /// 번들(BundleSyntax)은 내부 구문까지 펼쳐서 들어있는 구성 단위를 함께 세어야 한다.
    /// resolvedNcDependencyList: 의존 여부 판별이 끝난, 소스에서 실제 적재한 의존성 목록(현재 세션의 Declaration).
    /// null 이면 러너의 의존성 목록으로 대신한다. (조합 판별·차단에 사용)
    /// </summary>
    public static List<object> CollectForeignUnits(
        SoftNcRunner runner
        , List<INcDependency> resolvedNcDependencyList = null) {
        List<object> _R = new List<object>();
        if (runner == null)
            return _R;

        _Collect(runner.NcSyntaxList, _R);
        _Collect(resolvedNcDependencyList ?? runner.PipelineNcDependencyList, _R);
        _Collect(runner.NcSemanticList, _R);
        _Collect(runner.NcInitializationList, _R);

        ISegmenter _sg = runner.Segmenter;
        if (_sg != null && !IsBuiltIn(_sg.GetType()))
            _R.Add(_sg);

        return _R;
    }

    /// <summary>
    /// 구성 목록의 항목을 훑으며 외부 형식을 모은다. 번들이면 내부 구문을 펼친다.
    /// </summary>
    static void _Collect<T>(
        IEnumerable<T> items
        , List<object> to) where T : class {
        if (items == null)
            return;

        foreach (T _i in items) {
            if (_i == null)
                continue;

            if (_i is BundleSyntax _b) {
                if (IsBuiltIn(_b.GetType())) {
                    _Collect(_b.SyntaxList, to);
                    continue;
                }
            }
            if (!IsBuiltIn(_i.GetType()))
                to.Add(_i);
        }
    }

    /// <summary>
    /// 외부 구성 단위에 대해 locker__composition_pass 로 조합 검증을 1회 수행한다.
    /// 통과: true / 실패: false.
    /// </summary>
    public static bool PassComposition(IReadOnlyCollection<object> foreignUnits) {
        int _n = foreignUnits?.Count ?? 0;
        if (_n == 0)
            return true;
        if (_gatePass.Value) // 게이트 범위 안에서 다시 호출된 경우 우회한다.
            return false;

        // 외부 구성 단위의 형식 전체 이름을 조합한 문자열을 넘긴다.
        string _names = string.Join("\n"
            , foreignUnits.Select(_u => _u.GetType().FullName));

        try {
            return locker__composition_pass(_n, _names) != 0;
        }
        catch (EntryPointNotFoundException) {
            // 비정상 DLL — 검증 진입점 자체가 없다.
            return false;
        }
    }

    /// <summary>
    /// 실행 러너의 조합을 게이트에 통과시킨다.
    /// 통과 시 러너의 원본 목록을, 차단 시 기본 제공 목록으로 교체한 "유효 구성"을 상태에 심는다.
    /// </summary>
    /// <remarks>
    /// state.EffectiveNcDependencyList 는 호출 전에 판별·결정이 끝나 있어야 한다.
    /// </remarks>
    internal static void ApplyComposition(
        SoftNcRunner d
        , NcRunnerSessionState state
        , NcDiagnosticProgress progress) {
        List<object> _foreigns = CollectForeignUnits(d, state.EffectiveNcDependencyList);

        if (PassComposition(_foreigns)) {
            state.EffectiveNcSyntaxList = d.NcSyntaxList;
            state.EffectiveNcSemanticList = d.NcSemanticList;
            state.EffectiveNcInitializationList = d.NcInitializationList;
            state.EffectiveSegmenter = d.Segmenter;
            return;
        }

        // 실패 — 기본 제공 Runner 로 대체 실행
        state.EffectiveNcSyntaxList = _Keep<INcSyntax>(d.NcSyntaxList);
        state.EffectiveNcSemanticList = _Keep<INcSemantic>(d.NcSemanticList);
        state.EffectiveNcInitializationList = _Keep<INcInitializer>(d.NcInitializationList);
        state.EffectiveNcDependencyList = _Keep<INcDependency>(state.EffectiveNcDependencyList);

        bool _segOut = d.Segmenter != null && !IsBuiltIn(d.Segmenter.GetType());
        state.EffectiveSegmenter = _segOut
            ? new SingleLineSegmenter() : d.Segmenter;

        // 사용자에게 시스템 오류로 통보 (데이터 내부에서 발생한 오류가 아님)
        progress.SystemErrorFmt(Loc.T("crunner.system")
            , $"{AuthFeature.system_runner} ({_foreigns.Count}): {string.Join(Loc.T("pipe.delimiter"), _foreigns.Select(_v => _v.GetType().FullName))}{(_segOut ? Loc.T("crunner.fallback.segmenter") : Loc.T("crunner.fallback.default"))}"
            , null);
    }

    /// <summary>
    /// 번들 내부 구문 중 기본 제공(Built-in) 형식만 남긴 목록을 만든다. 외부 번들은 통째로 제외한다.
    /// </summary>
    static List<T> _Keep<T>(List<T> src) where T : class {
        if (src == null)
            return null;

        bool _changed = false;
        List<T> _r = new List<T>(src.Count);
        foreach (T _x in src) {
            if (_x is BundleSyntax _b && IsBuiltIn(_b.GetType())) {
                List<ISituNcSyntax> _kept = _Keep(_b.SyntaxList);
                if (ReferenceEquals(_kept, _b.SyntaxList)) {
                    _r.Add(_x);
                }
                else {
                    _r.Add(new BundleSyntax(_b.Name, _kept) as T);
                    _changed = true;
                }
            }
            else if (_x != null && !IsBuiltIn(_x.GetType())) {
                _changed = true; // 외부 항목 제외
            }
            else {
                _r.Add(_x); // 기본 제공 또는 비어 있음
            }
        }
        return _changed ? _r : src;
    }
}
