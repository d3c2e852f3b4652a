/*
 * A string-keyed bag of message values that also carries a class name and a list of attachments.
 */
using System.Collections.Generic;

namespace TorviVia.Providers
{
    public class Message : Dictionary<string, object>
    {
        #region Attributes
        private string _messageClass;
        private List<MessageAttachment> _attachments;
        #endregion

        #region Public properties
        public string MessageClass
        {
            get { return this._messageClass; }
            set { this._messageClass = value; }
        }

        public List<MessageAttachment> Attachments
        {
            // The getter never returns null: the list is created on first read, and again after
            // null has been assigned.
            get
            {
                if (this._attachments == null)
                {
                    this._attachments = new List<MessageAttachment>();
                }
                return this._attachments;
            }
            set
            {
                this._attachments = value;
            }
        }
        #endregion


    }
}
