using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace BririFen.Services;

/// <summary>
/// Id stays a BsonValue because a file's _id may be any BSON type, not only ObjectId.
/// </summary>
public record GridFsFileInfo(BsonValue Id, string FileName, long Length, DateTime? UploadDate);
public record GridFsGroup(string Name, long Files, long Bytes);
// Created is only available when FilesId is a native BSON ObjectId,
// whose creation time is encoded in its first 4 bytes. Any other _id
// carries no such timestamp, so Created is null.
public record GridFsOrphan(BsonValue FilesId, long Chunks, long Bytes)
{
    /// <summary>
    /// ObjectId creation time is UTC with whole-second precision, so converting gives local time,
    /// truncated to seconds.
    /// </summary>
    public DateTime? Created => FilesId is BsonObjectId oid ? oid.Value.CreationTime.ToLocalTime() : null;
}
