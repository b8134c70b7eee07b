/*
 * Caches the parsed time-shot list of each file path, so StepTimeShotUtil loads a file once per
 * instance until Clear empties the cache and the next call loads it again.
 */
using Hi.Mapping;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;

namespace Hi.Mapping;
/// <summary>TimeShotファイルの取得・キャッシュを担うクラス。
/// ソース入れ替え時に別インスタンスに差し替えることを想定する</summary>
public class FileToTimeShotMapping
{
    /// <summary>TimeShotファイルの読み込み時に渡されるコールバック</summary>
    public Action<int> LineReaded { get; set; }
    private readonly ConcurrentDictionary<string, List<ITimeShot>> FileDic = new();

    /// <summary>
    /// GetOrAdd may run the loader more than once when first calls race on the same file, but only
    /// one result is kept; its callback and token come from that call.
    /// </summary>
    public List<ITimeShot> CallTimeShotByFile(string file, CancellationToken? cancellationToken = null)
        => FileDic.GetOrAdd(file,
            f => StepTimeShotUtil.GetTimeShotByFile(f, LineReaded, cancellationToken));

    public void Clear() => FileDic.Clear();
}
