/*
 * Highlights failed form fields by giving their labels the errorLabel class and their controls a
 * solid red border, on the client as validation runs and on the server after a postback. At
 * prerender it does nothing unless a visible validator uses client script; otherwise it registers
 * scripts that hook the ASP.NET client validation display, then walks every visible validator to
 * record, as attributes, the client IDs of the control to mark and of its label. The client script
 * reads those attributes back, so the attribute names on both sides must match.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;

namespace TorviVia.Web.Controls
{
    public class ValidatorExtension : Control
    {
        protected override void OnPreRender(EventArgs e)
        {
            var foundValidator = false;
            foreach (var validator in this.Page.Validators)
            {
                var bvalidator = validator as BaseValidator;
                if (bvalidator != null && bvalidator.Visible && bvalidator.EnableClientScript)
                {
                    foundValidator = true;
                    break;
                }
            }

            if (!foundValidator)
                return;
            // Rebuilds ValidatorUpdateDisplay from its own source text with a call to
            // extValidateOnChange placed before the old body. The substring keeps what lies
            // between the first opening and last closing brace, because substring's end index is
            // excluded.
            ScriptManager.RegisterStartupScript(this,
                typeof(ValidatorExtension), "extValidateStartup",
                    @"
var __funcbody, newfunc;

__funcbody = ValidatorUpdateDisplay.toString();
__funcbody = __funcbody.substring(__funcbody.indexOf('{') + 1, 
                                 __funcbody.lastIndexOf('}'));

newfunc = new Function('val', 'extValidateOnChange(val); ' + 
                                             __funcbody );

ValidatorUpdateDisplay = newfunc;

", true);
            // On the client a field counts as failed when any validator on the same control is
            // invalid, so the label returns to the label class only when all of them pass.
            ScriptManager.RegisterClientScriptBlock(this, typeof(ValidatorExtension),
                "extValidateOnChange",
                @"
function extValidateOnChange(val)
{   
    //use getAttribute to enable case-insensivity in Firefox
    var labelClientID = val.getAttribute('labelClientID');
    if(labelClientID != null || labelClientID != undefined) {
        // Find label through naming rule
        var lbl = document.getElementById(labelClientID);
        var ctl = document.getElementById(val.getAttribute('controlToHiliteID'));
        var k, value;

        // Find out all validators associated
        var vals = new Array();
        for(k=0; k < Page_Validators.length; k++){
            if(Page_Validators[k].controltovalidate == val.controltovalidate){
                vals.push(Page_Validators[k]);
            }
        }

        //Determine if some validator fails
        value = true;
        for(k=0; k < vals.length;k++){
            value = (value && vals[k].isvalid);
        }

        // Change label text color
        if(value){
            lbl.className ='label'; // normal color, black
            ctl.style.borderColor = '';
            ctl.style.borderStyle = '';
        }else{
            lbl.className = 'errorLabel'; // error color, red
            ctl.style.borderColor = 'red';
            ctl.style.borderStyle = 'solid';
        }
    }
}
", true);

            foreach (var validator in this.Page.Validators)
            {
                var bvalidator = validator as BaseValidator;
                if (bvalidator != null && bvalidator.Visible)
                {
                    // A controlToHilite attribute on the validator marks a different control than
                    // the one validated.
                    var controlToHiliteID = bvalidator.Attributes["controlToHilite"];
                    if (string.IsNullOrEmpty(controlToHiliteID))
                    {
                        controlToHiliteID = bvalidator.ControlToValidate;
                    }
                    // A validator with no control, such as a custom one, has nothing to mark.
                    if (string.IsNullOrEmpty(controlToHiliteID))
                        continue;
                    // The search starts at the validator's parent, so the control must sit inside
                    // that parent's subtree; otherwise an exception is thrown.
                    var controlToHilite = FindControlRecursive<Control>(bvalidator.Parent,
                                                                                 controlToHiliteID);
                    if (controlToHilite == null)
                        throw new Exception("validator " + bvalidator.ID + " specified a controlToHilite '" + controlToHiliteID + "' that could not be found.");

                    // Client IDs include the naming-container prefixes, so the script can find the
                    // elements with getElementById.
                    bvalidator.Attributes.Add("controlToHiliteID", controlToHilite.ClientID);

                    // A label is optional: without a validatorLabel attribute only the control's
                    // client ID is written.
                    var labelControlID = bvalidator.Attributes["validatorLabel"];
                    if (labelControlID != null)
                    {
                        var labelControl = FindControlRecursive<Control>(bvalidator.Parent, labelControlID);

                        if (labelControl == null)
                            throw new Exception(string.Format("The label {0} for Validator {1} could not be found",
                                labelControlID, bvalidator.ID));

                        bvalidator.Attributes["labelClientID"] = labelControl.ClientID;

                        // Server-side marking runs only on a postback for an enabled validator,
                        // and adds the error class and red border only when IsValid is false. A
                        // label that is not a WebControl causes an exception.
                        if (this.Page.IsPostBack && bvalidator.Enabled)
                        {
                            var l = labelControl as WebControl;
                            if (l != null)
                            {
                                if (!bvalidator.IsValid)
                                {
                                    l.CssClass = "errorLabel";
                                }
                            }
                            else
                                throw new Exception("validator " + bvalidator.ID + " specified a labelControl that could not be found.");

                            var control = FindControlRecursive<Control>(bvalidator.Parent, controlToHiliteID);

                            if (control != null)
                            {
                                if (control is WebControl)
                                {
                                    var c = (WebControl)control;
                                    if (!bvalidator.IsValid)
                                    {
                                        c.BorderColor = Color.Red;
                                        c.BorderStyle = BorderStyle.Solid;
                                    }
                                }
                            }
                            else
                                throw new Exception("validator " + bvalidator.ID + " specified a controlToHilite '" + controlToHiliteID + "' that could not be found.");
                        }
                    }
                }
            }
            base.OnPreRender(e);
        }

        /// <summary>
        /// Depth-first search that returns the first control whose ID matches ignoring case, so
        /// "txtname" finds "txtName", or null when none does. A match of the wrong type throws
        /// instead of searching on.
        /// </summary>
        public static T FindControlRecursive<T>(Control startingControl, string id)
            where T : Control
        {
            foreach (Control c in startingControl.Controls)
            {
                if (string.Compare(id, c.ID, true) == 0)
                {
                    if (c is T)
                        return (T)c;
                    else throw new Exception("The control with ID " + id + " was not of type " + typeof(T).Name);
                }
                var control = FindControlRecursive<T>(c, id);
                if (control != null)
                    return control;
            }
            return null;
        }
    }
}
