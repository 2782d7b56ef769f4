/*
 * Holds one comment record read from a JSON object. The constructor passes each of the id,
 * case_id, created_epoch, author_id, author_name, title and text keys through
 * ProgramManager.ParseJsonValue and keeps every value as a string, the epoch included.
 */
using System;
using System.Json;

namespace GarneMex
{
    public class Comment
    {
        public String Id;
        public String CaseId;
        public String CreatedEpoch;
        public String AuthorId;
        public String AuthorName;
        public String Title;
        /// <summary>
        /// The empty default is always replaced, because the constructor assigns the parsed text
        /// value.
        /// </summary>
        public String Text = "";

        public Comment(JsonValue json)
        {
            this.Id = ProgramManager.ParseJsonValue(json["id"]);
            this.CaseId = ProgramManager.ParseJsonValue(json["case_id"]);
            this.CreatedEpoch = ProgramManager.ParseJsonValue(json["created_epoch"]);
            this.AuthorId = ProgramManager.ParseJsonValue(json["author_id"]);
            this.AuthorName = ProgramManager.ParseJsonValue(json["author_name"]);
            this.Title = ProgramManager.ParseJsonValue(json["title"]);
            this.Text = ProgramManager.ParseJsonValue(json["text"]);
        }
    }
}
