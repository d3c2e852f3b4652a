/*
 * Checkbox list that renders in table layout, with each checkbox and its label in separate cells,
 * by drawing one reusable CheckBox child once per item. During data binding it can also preselect
 * items from a separate collection of values. For postback, the same child is registered again
 * under each item's index as its ID, matching the IDs it renders with.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace TorviVia.Web.Controls
{
    public class WrappingCheckBoxList : CheckBoxList, IRepeatInfoUser
    {
        private object _selectedValues = null;
        private string _selectedValuesDataMember = string.Empty;

        private CheckBox controlToRepeat;

        public WrappingCheckBoxList()
        {
            //in order for this to be multi spanning as it's named
            RepeatLayout = RepeatLayout.Table;

            controlToRepeat = new CheckBox();
            // The child's ID is switched to the item index before each use, so "0" is only a
            // starting value.
            controlToRepeat.ID = "0";
            // View state is off because the child's state is rewritten from Items on every render.
            controlToRepeat.EnableViewState = false;

            Controls.Add(controlToRepeat);
        }


        [Bindable(true), DefaultValue(null)]
        [Category("Data")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectedValues
        {
            get
            {
                return _selectedValues;
            }

            set
            {
                // null is allowed and turns preselection off.
                if (value != null && !(value is IListSource) && !(value is IEnumerable))
                {
                    throw new ArgumentException(this.ID + " must be IListSource or IEnumerable");
                }

                _selectedValues = value;
            }
        }


        [Category("Data"), DefaultValue("")]
        public string SelectedValuesDataMember
        {
            get { return _selectedValuesDataMember; }
            set { _selectedValuesDataMember = value; }
        }



        protected override void OnDataBinding(EventArgs e)
        {
            // Base binding fills Items first, and the selection below depends on it.
            base.OnDataBinding(e);
            if (SelectedValues != null)
            {
                //should be empty, but let's make sure
                this.ClearSelection();
                IEnumerable selectedValues = (IEnumerable)SelectedValues;
                foreach (object objSelected in selectedValues)
                {
                    string selectedValue;
                    // With a data member set, the property of that name gives each entry's value;
                    // otherwise its ToString is used. For example, SelectedValues {2, 5} selects
                    // the items valued "2" and "5", and values with no matching item are ignored.
                    if (SelectedValuesDataMember.Length != 0)
                    {
                        selectedValue = DataBinder.GetPropertyValue(objSelected, SelectedValuesDataMember, null);
                    }
                    else
                    {
                        selectedValue = objSelected.ToString();
                    }

                    ListItem itemToSelect = this.Items.FindByValue(selectedValue);
                    if (itemToSelect != null)
                    {
                        itemToSelect.Selected = true;
                    }
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RepeatInfo repeatInfo = new RepeatInfo();
            Style controlStyle = (ControlStyleCreated) ? ControlStyle : null;

            //take the tab index and place it on the first input tag only
            short retTabIndex = TabIndex;
            bool haveModifiedViewState = false;
            controlToRepeat.TabIndex = retTabIndex;
            // The list's own TabIndex is cleared while rendering so the rendered table does not
            // carry it; the child keeps the value and is restored afterwards.
            if (retTabIndex != 0)
            {
                // If TabIndex was not already dirty, the temporary change must not leave it marked
                // dirty, so its flag is cleared after the value is restored.
                if (!ViewState.IsItemDirty("TabIndex"))
                {
                    haveModifiedViewState = true;
                }
                TabIndex = 0;
            }

            repeatInfo.RepeatColumns = RepeatColumns;
            repeatInfo.RepeatDirection = RepeatDirection;
            repeatInfo.RepeatLayout = RepeatLayout;
            // RenderRepeater calls back into IRepeatInfoUser.RenderItem once per item to write
            // each cell.
            repeatInfo.RenderRepeater(writer, this, controlStyle, this);

            if (retTabIndex != 0)
            {
                TabIndex = retTabIndex;
            }
            if (haveModifiedViewState)
            {
                ViewState.SetItemDirty("TabIndex", false);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            controlToRepeat.AutoPostBack = AutoPostBack;
            //the following is to ensure we receive dynamically added controls events
            if (this.Page != null)
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    // The page records the child's unique ID at each call, so one child registered
                    // under IDs "0", "1" and so on covers every item.
                    controlToRepeat.ID = i.ToString(NumberFormatInfo.InvariantInfo);
                    this.Page.RegisterRequiresPostBack(controlToRepeat);
                }
            }
        }

        /// <summary>
        /// Only supports Table
        /// </summary>
        public override RepeatLayout RepeatLayout
        {
            get
            {
                return base.RepeatLayout;
            }
            set
            {
                // Any other layout throws, because items are written as table cells.
                if (value != RepeatLayout.Table)
                {
                    throw new NotSupportedException("The WrappingRadioButtonList only works with RepeatLayout.Table");
                }
                base.RepeatLayout = value;
            }
        }

        void IRepeatInfoUser.RenderItem(ListItemType itemType, int repeatIndex, RepeatInfo repeatInfo, HtmlTextWriter writer)
        {
            //Get the Ctrl Object
            controlToRepeat.ID = repeatIndex.ToString(NumberFormatInfo.InvariantInfo);
            // The text is cleared because the label is written separately in the next cell.
            controlToRepeat.Text = null;
            controlToRepeat.TextAlign = TextAlign;
            controlToRepeat.Checked = Items[repeatIndex].Selected;
            controlToRepeat.Enabled = Enabled;
            controlToRepeat.InputAttributes["value"] = Items[repeatIndex].Value;

            //Render the Ctrl
            controlToRepeat.RenderControl(writer);

            // This closes the checkbox's cell and opens one for its label, which is why only table
            // layout works. The label's for attribute points at the child's current client ID,
            // which ends in the item index.
            writer.Write("</td><td>");

            //Write the Text after the check box
            writer.Write(@"<label for=""" + controlToRepeat.ClientID + @""">");
            writer.WriteEncodedText(Items[repeatIndex].Text);
            writer.Write("</label>");
        }
    }
}
