/*
 * Holds the metadata of one attachment read from a JSON object. The constructor copies each named
 * key into a public field. Every value stays a string except the id, which goes through an integer
 * conversion.
 */
using System.Json;


namespace GarneMex.Callback
{
    public class Attachment
    {
        public string CreateDate;
        public string Description;
        public string DownloadFilename;
        public string DownloadUrl;
        public string FileSize;
        public string FileType;
        public string FileTypeDescription;
        public string FormattedFileSize;
        public string Icon;
        public int Id;
        public string mimeType;

        /// <summary>
        /// Every key is read through the indexer, so the object is expected to carry all eleven
        /// keys. FileSize and CreateDate stay raw text; FormattedFileSize is a separate
        /// server-supplied string, not derived from FileSize.
        /// </summary>
        public Attachment(JsonObject json)
        {
            CreateDate = ProgramManager.ParseJsonValue(json["createdat"]);
            Description = ProgramManager.ParseJsonValue(json["description"]);
            DownloadFilename = ProgramManager.ParseJsonValue(json["download_filename"]);
            DownloadUrl = ProgramManager.ParseJsonValue(json["download_url"]);
            FileSize = ProgramManager.ParseJsonValue(json["filesize"]);
            FileType = ProgramManager.ParseJsonValue(json["filetype"]);
            FileTypeDescription = ProgramManager.ParseJsonValue(json["filetypedescription"]);
            FormattedFileSize = ProgramManager.ParseJsonValue(json["formatted_filesize"]);
            Icon = ProgramManager.ParseJsonValue(json["icon"]);
            Id = ProgramManager.ParseJsonValueToInt(json["id"]);
            mimeType = ProgramManager.ParseJsonValue(json["mimetype"]);
        }

        
    }
}
