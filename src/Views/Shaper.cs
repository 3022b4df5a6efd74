namespace EvriNor.Views
{
    /// <summary>
    /// Fits a view's grid to the form's font scale: the designer's pixel column widths and row
    /// heights are multiplied by CurrentAutoScaleDimensions / AutoScaleDimensions.
    /// </summary>
    public class Shaper
    {
        public Shaper(Form form, DataGridView grid)
        {
            float scale = form.CurrentAutoScaleDimensions.Height / form.AutoScaleDimensions.Height;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Width = (int)(column.Width * scale);
            }
            grid.RowTemplate.Height = (int)(grid.RowTemplate.Height * scale);
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Height = grid.RowTemplate.Height;
            }
        }
    }
}
