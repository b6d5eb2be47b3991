/*
 * A panel with two buttons that choose the machine's unit system. Each click handler calls
 * Tran_ConfigLoad on the state machine given to the constructor, passing Imperial or Metric, and
 * all further handling is left to that state machine.
 */
using System.Windows;
using System.Windows.Controls;
using Galroza.Model;

namespace Galroza.Dialogs
{
    /// <summary>
    /// Interaction logic for MachineUnits.xaml
    /// </summary>
    public partial class MachineUnits : StackPanel
    {
        /// <summary>
        /// Stored without a null check, so a null here only fails when a button is clicked.
        /// </summary>
        private readonly GalrozaStateMachine _fsm;

        public MachineUnits(GalrozaStateMachine fsm)
        {
            InitializeComponent();

            _fsm = fsm;
        }

        private void imperial_Click(object sender, RoutedEventArgs e)
        {
            _fsm.Tran_ConfigLoad(MachineUnit.Imperial);
        }

        private void metric_Click(object sender, RoutedEventArgs e)
        {
            _fsm.Tran_ConfigLoad(MachineUnit.Metric);
        }
    }
}
