/*
 * Shows a medical waiver text and reports the user's choice through the Prism event aggregator.
 * The constructor reads Resources\MedicalWaiver.txt under the application base directory into
 * WaiverText, and if reading fails it shows a message together with the path it tried. Back
 * publishes BackFromWaiver and accept publishes WaiverAccepted, both without a payload.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Galroza.Events;
using Prism.Events;

namespace Galroza.Dialogs
{
    /// <summary>
    /// Interaction logic for Waiver.xaml
    /// </summary>
    public partial class Waiver : StackPanel
    {
        private readonly IEventAggregator _eventAggregator;

        public Waiver(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;

            // The path is built by plain string concatenation from BaseDirectory, not with
            // Path.Combine.
            var location = AppDomain.CurrentDomain.BaseDirectory + "\\Resources\\MedicalWaiver.txt";

            try
            {
                using (var sr = new StreamReader(location))
                {
                    WaiverText.AppendText(sr.ReadToEnd());
                }
            }
            catch
            {
                // The bare catch handles every exception from opening or reading, not only a
                // missing file, and always shows this same message.
                WaiverText.AppendText("File not found -- Please add or update the file");
                WaiverText.AppendText(Environment.NewLine);
                WaiverText.AppendText(location);
            }
        }

        private void back_Click(object sender, EventArgs e)
        {
            _eventAggregator.GetEvent<BackFromWaiver>().Publish();
        }

        private void accept_Click(object sender, EventArgs e)
        {
            _eventAggregator.GetEvent<WaiverAccepted>().Publish();
        }
    }
}
