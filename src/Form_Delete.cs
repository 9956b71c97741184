using System;
using System.Drawing;
using System.Windows.Forms;

namespace MBus_Utility
{
    // Chooses one meter of the table to delete; Main deletes it when this form closes
    public class Form_Delete : Form
    {
        private Main Main_Form;                      // Main window that owns the meter table
        private Label lab_Meter;                     // Label for meter list
        private ListBox lst_Meter;                   // Meters by number and serial
        private Button btn_Delete;                   // Choose the selected meter and close

        // Delete form constructor
        public Form_Delete(Main main)
        {
            Main_Form = main;
            lab_Meter = new Label();
            lst_Meter = new ListBox();
            btn_Delete = new Button();

            lab_Meter.Text = "Meter to delete";
            lab_Meter.Size = new Size(200, 16);
            lab_Meter.Location = new Point(10, 10);
            lst_Meter.Size = new Size(260, 160);
            lst_Meter.Location = new Point(10, 30);
            // Numbered from 1, as the Folder column of the meter grid counts them
            for (int i = 0; i < main.GW_Parameter.dblock.Count; i++)
            {
                lst_Meter.Items.Add((i + 1).ToString() + "    " + main.GW_Parameter.dblock[i].s_meter_id);
            }
            btn_Delete.Text = "Delete";
            btn_Delete.Size = new Size(75, 24);
            btn_Delete.Location = new Point(195, 195);
            btn_Delete.Click += new EventHandler(btn_Delete_Click);

            this.Controls.AddRange(new Control[] { lab_Meter, lst_Meter, btn_Delete });
            this.ClientSize = new Size(280, 230);
            this.StartPosition = FormStartPosition.Manual;
            this.Name = "Form_Delete";
            this.Text = "Delete Meter";
        }

        // Hand the chosen meter's index to Main and close
        private void btn_Delete_Click(object sender, EventArgs e)
        {
            if (lst_Meter.SelectedIndex < 0)
            {
                return;
            }
            Main_Form.SelectToDelete = (byte)lst_Meter.SelectedIndex;
            this.Close();
        }
    }
}
