// Stand-in for Google.Apis.Drive.v3 (not served): the Drive data types that GoogleDriveProvider reads.
#nullable disable
namespace Google.Apis.Drive.v3.Data;

public class File
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public long? Size { get; set; }
    public DateTimeOffset? ModifiedTimeDateTimeOffset { get; set; }
    public string HeadRevisionId { get; set; }
    public string Md5Checksum { get; set; }
    public IList<string> Parents { get; set; }
}

public class FileList
{
    public IList<File> Files { get; set; }
}

public class About
{
    public User User { get; set; }
}

public class User
{
    public string EmailAddress { get; set; }
}
