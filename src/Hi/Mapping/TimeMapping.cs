/*
 * Maps the steps of a cutter-location strip to time-stamped shots read from log files. Keyed file
 * time sections are read from or written to XML. Each shot file is loaded once per relative file
 * and CSV reading and kept as a shared task in a cache. The two mapping methods group shots per
 * step into a step dictionary that GetShots reads. While any mapping runs, a nesting counter keeps
 * an event reset, so WaitMapping and Dispose block until all mappings finish; ToTimecode measures
 * instants from an anchor date that is fixed on first use and saved in the XML.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClStrips;
using Hi.Mappings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using static Hi.Mapping.StepTimeShotUtil;

namespace Hi.Mapping
{
    /// <summary>
    /// タイム対応クラス
    /// </summary>
    public class TimeMapping : IMakeXmlSource, IDisposable
    {

        const char LineFeed = '\n';

        /// <summary>
        /// Starts signaled so WaitMapping returns at once when no mapping has started yet.
        /// </summary>
        ManualResetEventSlim updated = new(true);
        ManualResetEventSlim Updated
        {
            get => updated;
            set => updated = value;
        }

        #region Locking for Nested WaitMapping() Calls
        // この #region は、Mapping() メソッド内で複数スレッドがネストして WaitMapping() を呼んだとき、
        // updated.Wait() が解除されないことをしないため、入れ子レベルをカウントするようにしたものです。

        int id = 0;
        /// <summary>
        /// Holds the nesting depth: the number of mapping calls now between AcquireLock and
        /// ReleaseLock.
        /// </summary>
        int Id
        {
            get => id;
            set => id = value;
        }

        readonly object lockLock = new();

        /// <summary>
        /// Counting and resetting under lockLock keep the count and the event consistent with a
        /// concurrent ReleaseLock. Each call must be paired with ReleaseLock in a finally block, or
        /// WaitMapping blocks forever.
        /// </summary>
        void AcquireLock()
        {
            lock (lockLock)
            {
                // Lock Idを更新する
                Id += 1;

                Updated.Reset();
            }
        }

        /// <summary>
        /// The event is set only when the depth returns to zero. For example, two overlapping
        /// mappings raise the depth 1→2. The first release lowers it to 1 and the event stays
        /// reset; the second lowers it to 0 and wakes waiters.
        /// </summary>
        void ReleaseLock()
        {
            lock (lockLock)
            {
                Id -= 1;

                if (Id <= 0)
                {
                    Updated.Set();
                }
            }
        }

        #endregion Locking for Nested WaitMapping() Calls
        bool disposed = false;

        /// <summary>
        /// The three section generators are registered first so child section nodes can be parsed.
        /// TryAdd keeps any generator already stored under XName. The generator's arg[0] is cast
        /// with as, so a non-Func argument leaves BaseDirectory null.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            FileTimecodeSection.Reg(factory);
            FileDateTimeSection.Reg(factory);
            FileTimecodeDateTimeSection.Reg(factory);

            factory.Generators.TryAdd(XName, (xe, baseDirPath, relFilePath, _, arg) => new TimeMapping(xe, arg[0] as Func<string>));
        }

        public static string XName
        {
            get => "BoundaryValueAndTimeMapping";
        }

        public TimeMapping(XElement src, Func<string> baseDirectoryGetter)
        {
            // Must be set before parsing, because ParseFileTimeSectionNode reads BaseDirectory
            // during the ToDictionary call below.
            this.BaseDirectoryGetter = baseDirectoryGetter;

            // 以降のコードは新形式を対象としたものです。すなわち、keyNode、btvnode は
            // 廃止された旧ノードでありので、廃止された旧ノードは、変更しておく必要があります。
            // （将来的には不要となるはずだが、当面は残しておく）

            if (src.Element(BoundaryValueAndTimeMapping.KeyBoundaryTimeValueMapNode) != null)
            {
                // Renames in place, so the caller's XElement is changed as well. After this step
                // the current mapping node must exist, because the loop and the dictionary below
                // read it without a null check.
                src.Element(BoundaryValueAndTimeMapping.KeyBoundaryTimeValueMapNode).Name =
                    BoundaryValueAndTimeMapping.TimeMappingNodeName;
            }

            foreach (var boundaryValueToUsing in
                src.Element(BoundaryValueAndTimeMapping.TimeMappingNodeName).Elements(
                    BoundaryValueAndTimeMapping.BoundaryValueNode))
            {
                // Copies the legacy path attribute's value to the current attribute name and then
                // drops the legacy one, so the key lookup below finds every key under a single
                // name.
                if (boundaryValueToUsing.Attribute(BoundaryValueAndTimeMapping.KeyAttributePathValue) != null)
                {
                    boundaryValueToUsing.Add(
                        new XAttribute(
                            BoundaryValueAndTimeMapping.KeyAttributePathName,
                            boundaryValueToUsing.Attribute(
                                BoundaryValueAndTimeMapping.KeyAttributePathValue).Value));
                    boundaryValueToUsing.Attribute(BoundaryValueAndTimeMapping.KeyAttributePathValue).Remove();
                }
            }

            // タイムラインをパース
            this.KeyToRelFileTimeSectionDictionary =
                src.Element(BoundaryValueAndTimeMapping.TimeMappingNodeName).Elements(
                    BoundaryValueAndTimeMapping.BoundaryValueNode)
                .ToDictionary(
                    e => e.Attribute(BoundaryValueAndTimeMapping.KeyAttributePathName).Value,
                    ParseFileTimeSectionNode);

            var xe = src.Element(BoundaryValueAndTimeMapping.MappingAnchorDateTimeNode);
            if (xe != null)
            {
                // Optional; when absent the anchor is chosen later by the first ToTimecode call.
                // Unspecified mode matches the mode MakeXmlSource uses to write it.
                this.MappingAnchorDateTime = XmlConvert.ToDateTime(
                    xe.Value, XmlDateTimeSerializationMode.Unspecified);
            }
        }

        /// <summary>
        /// Inverse of the XML constructor, written only with current node names. Each section gets
        /// null as its file argument, and the anchor is written only once it has been set.
        /// </summary>
        public XElement MakeXmlSource(
            string baseDirectory,
            string relFile,
            bool exhibitionOnly)
        {
            XElement ret = new(XName,
                new XElement(BoundaryValueAndTimeMapping.TimeMappingNodeName,
                    this.KeyToRelFileTimeSectionDictionary.Select(
                        e => new XElement(BoundaryValueAndTimeMapping.BoundaryValueNode,
                            new XAttribute(BoundaryValueAndTimeMapping.KeyAttributePathName, e.Key),
                            ((IMakeXmlSource)e.Value).MakeXmlSource(
                                baseDirectory,
                                null,
                                exhibitionOnly)))));
            if (this.MappingAnchorDateTime != null)
            {
                ret.Add(new XElement(BoundaryValueAndTimeMapping.MappingAnchorDateTimeNode,
                    XmlConvert.ToString((DateTime)this.MappingAnchorDateTime, XmlDateTimeSerializationMode.Unspecified)));
            }

            return ret;
        }

        public TimeMapping(Func<string> baseDirectoryGetter)
        {
            this.BaseDirectoryGetter = baseDirectoryGetter;
        }

        Func<string> baseDirectoryGetter = null;
        public Func<string> BaseDirectoryGetter
        {
            get => this.baseDirectoryGetter;
            set => this.baseDirectoryGetter = value;
        }

        /// <summary>
        /// Evaluated on every access; null when no getter is set.
        /// </summary>
        public string BaseDirectory => this.BaseDirectoryGetter?.Invoke();

        /// <summary>
        /// Maps each key attribute to its file time section. Several keys may share one file, which
        /// LoadTimeShotFiles reduces to distinct files.
        /// </summary>
        Dictionary<string, IFileTimeSection> keyToRelFileTimeSectionDictionary = [];
        public Dictionary<string, IFileTimeSection> KeyToRelFileTimeSectionDictionary
        {
            get => this.keyToRelFileTimeSectionDictionary;
            set => this.keyToRelFileTimeSectionDictionary = value;
        }

        DateTime? mappingAnchorDateTime = null;
        public DateTime? MappingAnchorDateTime
        {
            get => this.mappingAnchorDateTime;
            set => this.mappingAnchorDateTime = value;
        }

        /// <summary>
        /// timeShot.txtのタイムコードを取得。
        /// </summary>
        public TimeSpan ToTimecode(DateTime instant)
        {
            // The first call fixes the anchor at midnight of that instant's date, and the lock
            // ensures concurrent first calls agree on one anchor. Later instants are measured from
            // that same anchor. For example, with the anchor at day 1 00:00, an instant on day 2
            // at 01:30 gives 25:30, and earlier instants give negative spans.
            DateTime date;
            lock (lockLock)
            {
                if (this.MappingAnchorDateTime == null)
                {
                    var date0 = instant.Date;
                    this.MappingAnchorDateTime = date0;
                }
                date = (DateTime)this.MappingAnchorDateTime;
            }
            var diff = instant - date;
            return diff;
        }

        #region タイプ別マッピング

        public bool AddTimeDataByFile(string key, string relFile, string beginTimeText, string endTimeText)
        {
            // Both texts are tried as timecodes first, then both as date-times; a mixed pair
            // throws. For example, "12.5"/"30" gives a timecode section of 12.5 s to 30 s.
            // "01:02:03" is read as a timecode of 3723 s even though it could also parse as a
            // date-time.
            IFileTimeSection section;
            if (ParseTimeSpan(beginTimeText, out var beginTime) && ParseTimeSpan(endTimeText, out var endTime))
            {
                section = new FileTimecodeSection(relFile, beginTime, endTime);
            }
            else if (ParseDateTime(beginTimeText, out var beginDateTime) && ParseDateTime(endTimeText, out var endDateTime))
            {
                section = new FileDateTimeSection(relFile, beginDateTime, endDateTime);
            }
            else
            {
                throw new FormatException(
                    $"Can not read '{beginTimeText} or {endTimeText}'.");
            }

            // Returns false when the key already exists and keeps the existing section.
            return KeyToRelFileTimeSectionDictionary.TryAdd(key, section);
        }

        public bool AddTimeDataByFile(string key, string relFile, double beginTime, double endTime)
        {
            // The numbers are seconds, as in ParseTimeSpan.
            return KeyToRelFileTimeSectionDictionary.TryAdd(
                key, new FileTimecodeSection(relFile, TimeSpan.FromSeconds(beginTime), TimeSpan.FromSeconds(endTime)));
        }

        static bool ParseTimeSpan(string text, out TimeSpan value)
        {
            // A plain number is read as seconds in invariant culture, e.g. "1.5" → 1.5 s.
            // Otherwise TimeSpan syntax applies, e.g. "00:01:30" → 90 s.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                value = TimeSpan.FromSeconds(seconds);
                return true;
            }

            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value);
        }

        static bool ParseDateTime(string text, out DateTime value)
        {
            // RoundtripKind keeps the kind given by a trailing Z or offset instead of converting
            // the value to local time.
            return DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite
                | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.AllowInnerWhite
                | DateTimeStyles.RoundtripKind,
                out value);
        }

        #endregion タイプ別マッピング

        #region Timeシーケンスデータ

        /// <summary>
        /// Keys come from CreateTimeShotCacheKey. Values are tasks, so concurrent callers for one
        /// key share a single load rather than each reading the file.
        /// </summary>
        ConcurrentDictionary<string, Task<List<ITimeShot>>> relFileToTimeShotListDictionary = [];
        public ConcurrentDictionary<string, Task<List<ITimeShot>>> RelFileToTimeShotListDictionary
        {
            get => this.relFileToTimeShotListDictionary;
            set => this.relFileToTimeShotListDictionary = value;
        }

        static void ReportTodo(IProgress<IMessage> messageProgress, int putCount)
        {
            // Reports only at exact multiples of one million, e.g. 1,000,000 and 2,000,000, which
            // keeps progress messages rare on huge files.
            if (putCount % 1000000 == 0)
            {
                MessageUtil.SystemProgressFmt(
                    messageProgress,
                    TimeMappingRes.TimeMapping_System_TodoProgress,
                    $"{putCount}");
            }
        }

        public List<ITimeShot> CallTimeShotByRelFile(
            string relFile,
            IProgress<IMessage> messageProgress,
            CancellationToken? cancellationToken = null,
            MapSeriesCsvConfig csvConfig = null)
        {
            var baseDirectory = BaseDirectory;
            // Throws when no base directory getter is set or it returns null. A refused path or a
            // missing file returns an empty list that is not cached, so a later call tries the
            // file again.
            ArgumentNullException.ThrowIfNull(baseDirectory, TimeMappingRes.Common_BaseDirectoryNotSet);

            if (!PathPolicy.Current.TryResolve(baseDirectory, relFile, PathAccess.Read, messageProgress, out var absFile))
            {
                return [];
            }
            if (!File.Exists(absFile))
            {
                MessageUtil.SystemErrorFmt(
                    messageProgress,
                    TimeMappingRes.CallTimeShotByRelFile_Error_NotFound,
                    $"{relFile}");
                return new List<ITimeShot>();
            }

            // クローンしておかないと、同じインスタンスを互いに違う条件でアクセスしている場合、
            // 干渉しあう可能性がある。
            csvConfig = csvConfig?.Clone();

            // Shared by the loader and Task.Run, so a cancel can stop the task before it starts as
            // well as during reading.
            var token = cancellationToken ?? CancellationToken.None;

            // Default or absent CSV configs share the plain relFile entry. Other configs get a
            // separate entry, so two views reading one file differently don't overwrite each
            // other.
            var key = CreateTimeShotCacheKey(relFile, csvConfig);

            Func<Task<List<ITimeShot>>> FuncLoadTimeShotByRelFile = () =>
            {
                var task = Task.Run(() =>
                {
                    var resolvedFile = PathPolicy.Current.Resolve(baseDirectory, relFile, PathAccess.Read);

                    List<ITimeShot> timeShotList = StepTimeShotUtil.GetTimeShotByLines(
                        PathPolicy.Current.ReadLinesConfirmed(resolvedFile),
                        putCount => ReportTodo(messageProgress, putCount),
                        token,
                        ToTimecode,
                        csvConfig);

                    // A null result means the loader stopped on cancellation. Throwing here marks
                    // the task canceled, which the catch below relies on to evict the entry.
                    if (timeShotList == null) // 中断時はnull
                    {
                        token.ThrowIfCancellationRequested();
                    }

                    return timeShotList;
                }, token);

                ExceptionUtil.CatchExceptions<OperationCanceledException>(task, e =>
                {
                    MessageUtil.SystemError(
                        messageProgress,
                        TimeMappingRes.Common_Error,
                        e.Message,
                        e);
                });
                return task;
            };

            // Later callers with the same key receive the stored task, whether it is still running
            // or already done.
            var timeShotListTask = RelFileToTimeShotListDictionary.GetOrAdd(key, (_) => FuncLoadTimeShotByRelFile());

            try
            {
                // Blocks the caller until loading finishes; failures surface wrapped in
                // AggregateException.
                return timeShotListTask.Result;
            }
            catch (AggregateException) when (timeShotListTask.IsCanceled)
            {
                // キャンセルの場合は、キャッシュを更新する。
                // そうしないと、未完了のキャッシュで
                // タイムシーケンスが更新されなくなる。
                RelFileToTimeShotListDictionary.TryRemove(KeyValuePair.Create(key, timeShotListTask));
                // Cancellation yields null, unlike the empty list for a missing file. The removal
                // above takes out only this exact task, so a newer load stored meanwhile stays.
                return null;
            }
            catch (AggregateException e) when (e.InnerException is PathRefusedException)
            {
                // GetResult rethrows the PathRefusedException itself, unwrapped, so callers see it
                // rather than an AggregateException.
                timeShotListTask.GetAwaiter().GetResult();
                throw;
            }
        }

        // bvnレコード編集／削除後に、必要なキャッシュを追い出す。
        // キャッシュはレスポンス向上のためにあるので、重い睨みを省略し、
        // 不要になった時点で、使わないキャシュは勇断に削除する。
        // keyは relFile または relFile\csvConfig.JoinTags()
        public bool EvictTimeShotFile(string relFile)
        {
            if (relFile == null) return false;

            bool removedFile = false;
            // The trailing separator stops near-matches. Evicting "log.txt" removes "log.txt" and
            // "log.txt\tagA" but keeps "log.txt.bak".
            var csvSuffix = relFile + "\\";
            foreach (var key in RelFileToTimeShotListDictionary.Keys)
            {
                // キーは、relile単独か、relFile\csvProfileKey なので、
                // 編集対象申録が影響を受けるキーは同じかそこから繋がっているので、以下のロジックで制限できる。
                if (key == relFile || key.StartsWith(csvSuffix, StringComparison.Ordinal))
                {
                    // True if at least one entry was removed. The step dictionary is left as is;
                    // ClearCache empties it.
                    removedFile |= this.RelFileToTimeShotListDictionary.TryRemove(key, out Task<List<ITimeShot>> value);
                }
            }
            return removedFile;
        }

        // per-view CSV解釈でのみ参加するキャッシュ鍵。既定ではrelFileだけを使う。
        static string CreateTimeShotCacheKey(string relFile, MapSeriesCsvConfig csvConfig) =>
            (csvConfig == null || csvConfig.IsDefault) ? relFile : relFile + "\\" + csvConfig.JoinTags();

        /// <summary>
        /// Loads each distinct file one after another with the default CSV reading and blocks until
        /// each is done. This fills the cache that later Map calls read.
        /// </summary>
        public void LoadTimeShotFiles(IProgress<IMessage> messageProgress, CancellationToken? cancellationToken = null)
        {
            var distinctRelFileList = this.KeyToRelFileTimeSectionDictionary.Values.Select(e => e.File).Distinct();
            foreach (var relFile in distinctRelFileList)
            {
                this.CallTimeShotByRelFile(relFile, messageProgress, cancellationToken);
            }
        }

        /// <summary>
        /// Filled by Map and MapSeriesByActualTime and read by GetShots, keyed by step index.
        /// </summary>
        readonly ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary = [];
        public ConcurrentDictionary<int, List<ITimeShot>> StepToTimeShotListDictionary => this.stepToTimeShotListDictionary;

        #endregion Timeシーケンスデータ

        // map stepSection
        public void Map(
            Range<int> stepSection,
            IFileTimeSection relFileTimeSection,
            CycleSamplingMode cycleSamplingMode,
            ClStrip clStrip,
            IProgress<IMessage> messageProgress,
            CancellationToken? cancellationToken = null)
        {
            // Raises the nesting depth so WaitMapping callers block until this mapping and any
            // overlapping ones end.
            this.AcquireLock();
            try
            {
                // マッピング実行
                var stepToShotList = StepTimeShotUtil.BuildStepShotDictionary(
                    clStrip,
                    stepSection,
                    cycleSamplingMode,
                    relFileTimeSection,
                    ToTimecode,
                    (relFile) => this.CallTimeShotByRelFile(relFile, messageProgress, cancellationToken),
                    messageProgress);

                // caller以下で呼びやすいように
                // stepToShotListを保持しておく
                if (stepToShotList != null)
                {
                    foreach (var pair in stepToShotList)
                    {
                        // TryAdd keeps the first list stored for a step, so remapping a step has
                        // no effect until ClearCache empties the dictionary.
                        this.StepToTimeShotListDictionary.TryAdd(
                            pair.Key,
                            pair.Value);
                    }
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        public void MapSeriesByActualTime(
            string timeShotRelFile,
            CycleSamplingMode cycleSamplingMode,
            ClStrip clStrip,
            IProgress<IMessage> messageProgress,
            CancellationToken? cancellationToken = null,
            Range<int> stepSection = null,
            MapSeriesCsvConfig csvConfig = null)
        {
            this.AcquireLock();
            try
            {
                // The step dictionary is passed in and filled by the utility itself. csvConfig is
                // forwarded, so shots come from the cache entry for that CSV reading.
                StepTimeShotUtil.GetStepToShotsDictionaryByActualTime(
                    clStrip,
                    cycleSamplingMode,
                    timeShotRelFile,
                    (relFile) => CallTimeShotByRelFile(relFile, messageProgress, cancellationToken, csvConfig),
                    StepToTimeShotListDictionary,
                    messageProgress,
                    cancellationToken,
                    stepSection);
            }
            finally
            {
                ReleaseLock();
            }
        }

        public List<ITimeShot> GetShots(int stepIndex)
        {
            // Returns null when the step has not been mapped, as opposed to an empty list.
            if (this.StepToTimeShotListDictionary.TryGetValue(stepIndex, out var ret))
            {
                return ret;
            }

            return null;
        }

        public void WaitMapping()
        {
            // Returns at once when no mapping is running; otherwise blocks until the nesting depth
            // drops to zero.
            this.Updated.Wait();
        }

        public void WaitMapping(CancellationToken cancellationToken)
        {
            this.Updated.Wait(cancellationToken);
        }

        public void Clear()
        {
            // The anchor date is kept, so timecodes stay comparable after reloading.
            this.KeyToRelFileTimeSectionDictionary.Clear();
            this.ClearCache();
        }

        public void ClearCache()
        {
            // Sections and the anchor stay. The next shot request reads the file again, and steps
            // can be mapped again.
            this.RelFileToTimeShotListDictionary.Clear();
            this.StepToTimeShotListDictionary.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Waits for running mappings before disposing the event they signal.
                    this.WaitMapping();
                    this.Updated.Dispose();
                }

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #region XML Parse

        IFileTimeSection ParseFileTimeSectionNode(XElement xe)
        {
            // Resolves the child against the current base directory, which the constructor sets
            // before calling this.
            return XFactory.GenByChild<IFileTimeSection>(xe, this.BaseDirectory);
        }

        #endregion XML Parse
    }
}
