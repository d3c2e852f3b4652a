/*
 * Picks the validator for a required-field rule from the target's type: checkbox-specific
 * validators for CheckBox and CheckBoxList, and the standard one for anything else.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TorviVia.Web.Controls.Validation;

namespace TorviVia.Web.Controls.Validation
{
    public class ValidateRequired : ValidationRule
    {
        public override BaseValidator CreateValidatorFor(Control target)
        {
            // Derived types match too, so a RadioButton gets the checkbox validator.
            if (target is CheckBox)
            {
                return new CheckBoxRequiredFieldValidator();
            }
           
            if(target is CheckBoxList)
            {
                return new CheckBoxListRequiredFieldValidator();
            }

            return new RequiredFieldValidator();
        }
    }
}
