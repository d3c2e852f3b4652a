/*
 * Grid column that shows a numeric field for each data row and a summary in the footer. Data and
 * footer cells hook their DataBinding event in InitializeCell. Each data row parses the field,
 * adds it to a running sum and count, and shows the value. The footer then writes the chosen sum,
 * count and average and resets the totals for the next binding.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;

namespace TorviVia.Web.Controls
{
    public class SumField : BoundField
    {
        public SumField()
        {
            // By default only the sum is shown, and values are written without HTML encoding.
            ShowSum = true;
            ShowAverage = false;
            ShowCount = false;
            Encode = false;
        }

        public bool ShowSum { get; set; }

        public bool ShowCount { get; set; }

        public bool ShowAverage { get; set; }

        public string LabelSum { get; set; }

        public string LabelAverage { get; set; }

        public string LabelCount { get; set; }

        public string CssClass { get; set; }

        public bool Encode { get; set; }

        public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
        {
            base.InitializeCell(cell, cellType, rowState, rowIndex);

            switch (cellType)
            {
                case DataControlCellType.Footer:
                case DataControlCellType.DataCell:
                    // Subscribing per cell means the handler runs once for each cell as the grid
                    // binds, with that cell as the sender.
                    cell.DataBinding += CellItemDataBound;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Running totals, added to on every data row bound. The footer reads them, so it must bind
        /// after the data rows, and then clears them.
        /// </summary>
        private decimal internalSum;

        private int internalCount;

        private void CellItemDataBound(object sender, EventArgs e)
        {
            TableCell sourceCell = (TableCell)sender;
            // The cell's naming container is its grid row, which supplies the row type and the
            // bound data item.
            GridViewRow row = (GridViewRow)sourceCell.NamingContainer;
            decimal result = new decimal(0);
            object dataItem = row.DataItem;

            switch (row.RowType)
            {
                case DataControlRowType.DataRow:
                    if (!DesignMode)
                    {
                        result = GetUnderlyingValue(dataItem);
                        this.internalSum += result;
                        this.internalCount++;
                        // The parsed decimal is formatted rather than the raw field, so
                        // DataFormatString applies to it as a number.
                        sourceCell.Text = this.FormatDataValue(result, this.Encode);
                    }
                    else
                    {
                        // At design time there is no data, so a placeholder is shown.
                        sourceCell.Text = "SumColumn";
                    }
                    break;

                case DataControlRowType.Footer:
                    if (!DesignMode)
                    {
                        // Parts are added in the order sum, count, average, and each one except
                        // the average ends with a line break. The sum assigns Text, so it replaces
                        // what was there, while the later parts append.
                        if(ShowSum)
                        {
                            if (String.IsNullOrEmpty(LabelSum))
                                sourceCell.Text = this.FormatDataValue(this.internalSum, this.Encode) + "<br>";
                            else
                                sourceCell.Text = LabelSum + ": " + this.FormatDataValue(this.internalSum, this.Encode) + "<br>";
                        }

                        if (ShowCount)
                        {
                            if (String.IsNullOrEmpty(LabelCount))
                                sourceCell.Text += this.internalCount + "<br>";
                            else
                                sourceCell.Text += LabelCount + ": " + this.internalCount + "<br>";
                        }

                        if (ShowAverage)
                        {
                            // Example: data rows 2.5, 4 and 1.5 give a sum of 8, a count of 3 and
                            // an average of 8/3, about 2.6667, before formatting.
                            if (String.IsNullOrEmpty(LabelAverage))
                                sourceCell.Text += this.FormatDataValue(this.internalSum / this.internalCount, this.Encode);
                            else
                                sourceCell.Text += LabelAverage + ": " + this.FormatDataValue(this.internalSum / this.internalCount, this.Encode);
                        }
                    }
                    else
                    {
                        sourceCell.Text = "Total";
                    }

                    if (!string.IsNullOrEmpty(this.FooterText))
                    {
                        // When footer text is set, it is placed above the computed summary.
                        sourceCell.Text = this.FooterText + "<br/>" + sourceCell.Text;
                    }

                    // Read; the next binding of the grid counts from zero.
                    this.internalSum = 0;
                    this.internalCount = 0;

                    break;

                default:
                    break;
            }
        }

        protected decimal GetUnderlyingValue(object dataItem)
        {
            // The DataField name is matched against the item's properties ignoring case; if none
            // matches, an HttpException naming the field is thrown.
            PropertyDescriptor prop = TypeDescriptor.GetProperties(dataItem).Find(this.DataField, true);
            if (prop == null)
            {
                throw new HttpException("Field Not Found: " + this.DataField);
            }

            var fieldValue = prop.GetValue(dataItem);
            try
            {
                // The value is parsed from its text using the current culture, so "1,5" reads as
                // 1.5 only where the comma is the decimal separator.
                return decimal.Parse(fieldValue.ToString());
            }
            catch(FormatException fx)
            {
                // A parse failure is rethrown with the column name added, keeping the original as
                // the inner exception.
                throw new FormatException("Probably a non numeric datafield has been configured for SumField " + this.DataField, fx);
            }
            catch
            {
                throw;
            }

        }
    }
}
