using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Reads the documents of a collection in batches and keeps a resume point, so that a
/// read interrupted by a failure carries on after the last batch already passed rather
/// than from the start.
///
/// An ordinary collection is read in _id order, and each new cursor filters on _id
/// greater than the last _id already passed.
///
/// A capped collection is read in natural order. On a retry it is read again from the
/// start, and the documents up to the last _id already passed are skipped. If that _id
/// is never found, the read starts over from the beginning.
///
/// Anything else, such as a view, has no resume point and is read once from the start.
/// </summary>
public sealed class ResumableReader<TDocument>
    where TDocument : class
{
    private readonly IMongoCollection<TDocument> _source;
    private readonly BsonDocument _filter;
    private readonly int _batchSize;
    private readonly ReadOrder _order;
    private readonly BsonDocument? _projection;
    private readonly Func<TDocument, BsonValue>? _idOf;
    /// <summary>
    /// The _id of the last document of the last batch passed. It is null until a batch is passed,
    /// and always null when the order is Once.
    /// </summary>
    private BsonValue? _last;
    /// <summary>
    /// Counts the batches passed so far. A rerun of Once is allowed only while this is zero.
    /// </summary>
    private long _passed;

    public ResumableReader(
        IMongoCollection<TDocument> source,
        BsonDocument filter,
        int batchSize,
        ReadOrder order,
        BsonDocument? projection = null,
        Func<TDocument, BsonValue>? idOf = null) {
        _source     = source;
        _filter     = filter;
        _batchSize  = batchSize;
        _order      = order;
        _projection = projection;
        _idOf       = idOf;
    }

    /// <summary>
    /// How a collection of the given type and options should be read: anything that is
    /// not a collection, such as a view, is read once, a capped collection is read in
    /// natural order, and an ordinary collection is read in _id order.
    /// </summary>
    public static ReadOrder OrderOf(BsonDocument? info) {
        // A null info makes the whole chain null, which is not "collection", so it is read as
        // Once.
        if (info?.GetValue("type", "collection").AsString != "collection")
            return ReadOrder.Once;

        // Missing options or a missing capped flag count as not capped.
        bool capped = info.GetValue("options", new BsonDocument()).AsBsonDocument
            .GetValue("capped", false).ToBoolean();
        return capped ? ReadOrder.Natural : ReadOrder.ById;
    }

    /// <summary>
    /// Without idOf, TDocument has to be a BsonDocument type that holds _id, or the cast or the
    /// lookup throws.
    /// </summary>
    private BsonValue IdOf(TDocument doc) =>
        _idOf != null ? _idOf(doc) : ((BsonDocument)(object)doc)["_id"];

    /// <summary>
    /// Reads the collection, passing batches to <paramref name="pass"/> and retrying from
    /// the resume point when the read fails. <paramref name="retrying"/> is handed to the
    /// retry logic to report retries.
    ///
    /// <paramref name="map"/> is applied to each document as it is read.
    /// </summary>
    public async Task ReadAsync(
        Func<List<TDocument>, CancellationToken, Task>   pass,
        Func<TDocument, TDocument>                       map,
        int                                              maxBatchBytes,
        Action<string>?                                  retrying,
        CancellationToken                                ct) {
        bool       sortById = _order == ReadOrder.ById;
        // _last and _passed are never reset here, so a second call on the same reader carries on
        // from the earlier resume point.
        await MongoRetry.RunAsync(
            async () => {
                while (true) {
                    var filter = sortById && _last != null
                        ? new BsonDocument("$and", new BsonArray { _filter, After(_last) })
                        : _filter;

                    var find = new FindOptions<TDocument> {
                        BatchSize  = _batchSize,
                        Sort       = sortById ? new BsonDocument("_id", 1) : null,
                        Projection = _projection,
                    };

                    using var cursor = await _source.FindAsync(filter, find, ct);

                    // ById resumes through the filter, so only natural order skips documents while
                    // reading.
                    bool   resuming = _order == ReadOrder.Natural && _last != null;
                    var    batch    = new List<TDocument>(_batchSize);
                    long   batchBytes = 0;   // see maxBatchBytes
                    try {
                        while (await cursor.MoveNextAsync(ct)) {
                            foreach (var current in cursor.Current) {

                                // Natural order cannot be filtered on the source, so the boundary
                                // is found by comparing as it is read and the documents up to and
                                // including it are skipped.
                                if (resuming) {
                                    bool atBoundary = IdOf(current).Equals(_last);
                                    (current as IDisposable)?.Dispose();
                                    if (!atBoundary) continue;
                                    resuming = false;
                                    continue;
                                }

                                var mapped = map(current);
                                batch.Add(mapped);
                                // A document handed back as RawBsonDocument holds its bytes in a
                                // buffer; its Slice length is what it occupies, so it is what
                                // this batch is costing us until the pass is done with it.
                                batchBytes += mapped is RawBsonDocument raw ? raw.Slice.Length : 0;

                                // The batch is closed on bytes as well as count, so a batch of
                                // large documents does not grow without bound.
                                if (batch.Count >= _batchSize || batchBytes >= maxBatchBytes) {
                                    // Only RawBsonDocument adds bytes. With maxBatchBytes at zero
                                    // or below, every such document closes its own batch.
                                    await DispatchBatchAsync(batch);
                                    // A fresh list is used so the list just handed to the pass is
                                    // not altered.
                                    batch      = new List<TDocument>(_batchSize);
                                    batchBytes = 0;
                                }
                            }
                        }
                        if (batch.Count > 0)
                            await DispatchBatchAsync(batch);
                        // Swapped so the finally does not dispose documents already passed.
                        batch = new List<TDocument>();
                    } finally {
                        // Disposes whatever batch still holds when the loop exits by an exception.
                        foreach (var pending in batch)
                            (pending as IDisposable)?.Dispose();
                    }

                    // The boundary was never found, so the read starts over from the beginning.
                    if (!resuming) return;
                    // Cleared so the next cursor reads without skipping, which means documents
                    // passed before the failure are passed again.
                    _last = null;
                }
            },
            retrying: retrying,
            ct: ct,

            // Once has no resume point, so a rerun after a pass would pass the start again.
            canRetry:    () => _order != ReadOrder.Once || _passed == 0,
            progress:    () => _passed);

        // Called only with a non-empty batch, since batch[^1] needs one.
        async Task DispatchBatchAsync(List<TDocument> batch) {
            // Detached before the pass runs, because the pass may dispose the batch and a
            // value that borrowed its bytes is not readable afterwards.
            var keep = _order == ReadOrder.Once ? null : Detach(IdOf(batch[^1]));
            await pass(batch, ct);
            // Set only after the pass returns, so if the pass throws, the resume point stays at
            // the previous batch.
            _last = keep;
            _passed++;
        }
    }

    private static BsonDocument After(BsonValue last) => IdOrder.After(last);

    /// <summary>
    /// A copy of the value that owns its bytes, so it stays readable after the batch it
    /// was read from is disposed.
    /// </summary>
    private static BsonValue Detach(BsonValue value) =>
        BsonSerializer
            .Deserialize<BsonDocument>(new BsonDocument("_id", value).ToBson())["_id"];
}
