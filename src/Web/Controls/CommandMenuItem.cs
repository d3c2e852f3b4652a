/*
 * Holds the name, image URL, command name and enabled flag of one menu entry, as a server control
 * that adds no rendering of its own.
 */
using System.Web.UI;

namespace TorviVia.Web.Controls
{
    public class CommandMenuItem : Control
    {
        #region Constructors

        /// <summary>
        /// Items start enabled, and the string properties stay null until set.
        /// </summary>
        public CommandMenuItem()
        {
            IsEnabled = true;
        }   

        #endregion

        #region Properties

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _imageUrl;
        public string ImageUrl
        {
            get { return _imageUrl; }
            set { _imageUrl = value; }
        }

        private string _commandName;
        public string CommandName
        {
            get { return _commandName; }
            set { _commandName = value; }
        }
        
        private bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }   

        #endregion
    }
}
