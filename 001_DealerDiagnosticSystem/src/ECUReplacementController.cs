/*
 * Stores the values of an ECU replacement procedure as plain read/write properties. Each property
 * maps one-to-one onto its own backing field, with no validation, conversion or change
 * notification. Callers can set and read the values in any order, and the class does no I/O of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
		public class ECUReplacementController
		{
				/// <summary>
				/// Procedure step number. It starts at 0 and is written only through
				/// setProcedureState.
				/// </summary>
				private int _procedureState = 0;
				private bool _ExistingECUReadable = false;
				/// <summary>
				/// VIN, model number, reflash filename, calibration name and PIN start as null,
				/// while engine hours, mileage and registration status start as empty strings.
				/// Readers have to handle both cases before a value has been set.
				/// </summary>
				private string _VIN;
				private string _ModelNumber;
				private string _ReflashFilename;
				private string _calname;
				/// <summary>
				/// The three offsets start at 0 and accept any int, including negative values.
				/// </summary>
				private int _magOffset = 0;
				private int _ptoOffset = 0;
				private int _oilpumpOffset = 0;
				private string _PIN;
				private string _engineHours = "";
				private string _mileage = "";
				private string _registrationStatus = "";

				public bool ExistingECUReadable
				{
						get { return _ExistingECUReadable; }
						set { _ExistingECUReadable = value; }
				}

				public string VIN
				{
						get { return _VIN; }
						set { _VIN = value; }
				}

				public string ModelNumber
				{
						get { return _ModelNumber; }
						set { _ModelNumber = value; }
				}

				public string ReflashFilename
				{
						get { return _ReflashFilename; }
						set { _ReflashFilename = value; }
				}

		public string CalName
		{
			get { return _calname; }
			set { _calname = value; }
		}

		public int MAGOffset
		{
			get { return _magOffset; }
			set { _magOffset = value; }
		}

		public int PTOOffset
		{
			get { return _ptoOffset; }
			set { _ptoOffset = value; }
		}

		public int OilPumpOffset
		{
			get { return _oilpumpOffset; }
			set { _oilpumpOffset = value; }
		}

				public string PIN
				{
						get { return _PIN; }
						set { _PIN = value; }
				}

				public string RegistrationStatus
				{
						get { return _registrationStatus; }
						set { _registrationStatus = value; }
				}

				public string EngineHours
				{
						get { return _engineHours; }
						set { _engineHours = value; }
				}

				public string Mileage
				{
						get { return _mileage; }
						set { _mileage = value; }
				}

				public ECUReplacementController()
				{ }

				/// <summary>
				/// Overwrites the step number with whatever is passed. No range check is made.
				/// </summary>
				public void setProcedureState(int state)
				{
					_procedureState = state;
				}
		}
}
