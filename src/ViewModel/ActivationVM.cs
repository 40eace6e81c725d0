/*
 * Edits an activation code as four five-character groups and shows the machine's ComputerID split
 * the same way. The constructor fills the groups from the model's code when that code is exactly
 * 20 characters, then clears the modified flag that the setters raised. OkCommand and ApplyCommand
 * both join the groups, hand the result to the model and revalidate. Apply also refreshes
 * ReasonText and is enabled only after an edit made since the last apply.
 */
using System.Windows.Input;
using Galtevik.Model;
using MvvmFoundation.Wpf;

namespace Galtevik.ViewModel
{
	class ActivationVM : ObservableObject
	{
		private Activation _activation;

		private string _AC;

		private string _ac1;
		private string _ac2;
		private string _ac3;
		private string _ac4;

		/// <summary>
		/// Set by any change to a group and cleared after construction and after Apply; it gates
		/// ApplyCommand only.
		/// </summary>
		private bool _modified;

		private RelayCommand _okCommand;
		private RelayCommand _applyCommand;

		public string ReasonText
		{
			get
			{
				if (_activation == null)
				{
					return null;
				}
				// TimeLimited appends the expiry date in the current culture's short format; any
				// state not listed gives null.
				switch (_activation.State)
				{
					case ActivationState.ACNotEntered: return Resources.Activation.ACNotEnteredText;
					case ActivationState.ACNotValid: return Resources.Activation.ACNotValidText;
					case ActivationState.Expired: return Resources.Activation.ACExpiredText;
					case ActivationState.Perpetual: return Resources.Activation.ACPerpetualText;
					case ActivationState.TimeLimited: return Resources.Activation.ACTimeLimitedText + _activation.ValidUntil.ToShortDateString();
					default: return null;
				}
			}
		}

		public string ComputerId1
		{
			// Each part takes five characters by position, so ComputerID needs at least 20
			// characters or Substring throws.
			get { return _activation.ComputerID.Substring(0, 5); }
		}

		public string ComputerId2
		{
			get { return _activation.ComputerID.Substring(5, 5); }
		}

		public string ComputerId3
		{
			get { return _activation.ComputerID.Substring(10, 5); }
		}

		public string ComputerId4
		{
			get { return _activation.ComputerID.Substring(15, 5); }
		}

		public string AC1
		{
			get { return _ac1; }
			set
			{
				if (_ac1 != value)
				{
					_ac1 = value;
					RaisePropertyChanged("AC1");
					_modified = true;
				}
			}
		}

		public string AC2
		{
			get { return _ac2; }
			set
			{
				if (_ac2 != value)
				{
					_ac2 = value;
					RaisePropertyChanged("AC2");
					_modified = true;
				}
			}
		}

		public string AC3
		{
			get { return _ac3; }
			set
			{
				if (_ac3 != value)
				{
					_ac3 = value;
					RaisePropertyChanged("AC3");
					_modified = true;
				}
			}
		}

		public string AC4
		{
			get { return _ac4; }
			set
			{
				if (_ac4 != value)
				{
					_ac4 = value;
					RaisePropertyChanged("AC4");
					_modified = true;
				}
			}
		}

		public ActivationVM(Activation activation_)
		{
			_activation = activation_;

			_AC = _activation.AC;
			// A code that is blank or not exactly 20 characters leaves all four groups null.
			if (!string.IsNullOrWhiteSpace(_AC) && _AC.Length == 20)
			{
				AC1 = _AC.Substring(0, 5);
				AC2 = _AC.Substring(5, 5);
				AC3 = _AC.Substring(10, 5);
				AC4 = _AC.Substring(15, 5);
			}
			// The group setters above have just set the flag, so it is reset to keep Apply
			// disabled until the user edits.
			_modified = false;
		}

		public ICommand OkCommand
		{
			get
			{
				if (null == _okCommand)
				{
					_okCommand = new RelayCommand(
						() =>
						{
							Submit();
							_activation.Validate();
						},
						() =>
						{
							// Every group must have exactly five characters and not be blank; a
							// group of five spaces fails the whitespace test.
							return !string.IsNullOrWhiteSpace(AC1) &&
								!string.IsNullOrWhiteSpace(AC2) &&
								!string.IsNullOrWhiteSpace(AC3) &&
								!string.IsNullOrWhiteSpace(AC4) &&
								5 == AC1.Length && 5 == AC2.Length && 5 == AC3.Length && 5 == AC4.Length;
						});
				}
				return _okCommand;
			}
		}

		public ICommand ApplyCommand
		{
			get
			{
				if (null == _applyCommand)
				{
					_applyCommand = new RelayCommand(
						() =>
						{
							Submit();
							_activation.Validate();
							// Validate may change the activation state, so the text derived from
							// it is refreshed.
							RaisePropertyChanged("ReasonText");
							_modified = false;
						},
						() =>
						{
							return !string.IsNullOrWhiteSpace(AC1) &&
								!string.IsNullOrWhiteSpace(AC2) &&
								!string.IsNullOrWhiteSpace(AC3) &&
								!string.IsNullOrWhiteSpace(AC4) &&
								5 == AC1.Length && 5 == AC2.Length && 5 == AC3.Length && 5 == AC4.Length &&
								_modified;
						});
				}
				return _applyCommand;
			}
		}

		private void Submit()
		{
			_AC = AC1 + AC2 + AC3 + AC4;
			// The joined code is both stored on the model and passed to EnterNewAC.
			_activation.AC = _AC;

			_activation.EnterNewAC(_AC);
		}
	}
}
