/*
 * Holds a selected component name, an engine serial number, a public after-reset flag and a
 * private procedure state number set through setProcedureState; the class only stores these values
 * and performs no other work.
 */
using System;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows;

namespace DealerDiagnosticSystem
{
    public class ComponentReplacementController
    {
        public String SelectedComponent { get; set; }
        public bool AfterReset = false;

        private int _procedureState;
        private string _EngineSerialNumber;
        public string EngineSerialNumber
        {
            get
            {
                return _EngineSerialNumber;
            }
            set
            {
                _EngineSerialNumber = value;
            }
        }


        public ComponentReplacementController()
        {
        }



        public void setProcedureState(int state)
        {
            _procedureState = state;
        }

    }
}
