/*
 * Keeps an ordered list of action buttons and tells the UI when it changes. Adding or removing a
 * button raises an "UpdateButtons" property change. Inside RefreshUI those changes are held back
 * and a single update is raised when the batch ends. Each Button raises its own events when its
 * text or image actually changes.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	public class ButtonsViewModel : ViewModelBase
	{
		public class Button
		{
			public delegate void ButtonChanged(Button b);

			#region Events

			/// <summary>
			/// Click and LongClick are plain delegate fields rather than events, so any holder can
			/// replace them.
			/// </summary>
			public EventHandler Click;

			public EventHandler LongClick;

			#endregion --- Events

			#region Events

			public event ButtonChanged OnButtonTextUpdated;

			public event ButtonChanged OnButtonImageUpdated;

			#endregion --- Events

			private string _text;

			public string Text
			{
				get { return _text; }
				set
				{
					if (_text != value)
					{
						_text = value;
						if (OnButtonTextUpdated != null)
						{
							OnButtonTextUpdated(this);
						}
					}
				}
			}

			private int _image;

			public int Image
			{
				get { return _image; }
				set
				{
					if (_image != value)
					{
						_image = value;
						if (OnButtonImageUpdated != null)
						{
							OnButtonImageUpdated(this);
						}
					}
				}
			}

			public Button(string text,
				int image,
				EventHandler clickHandler,
				EventHandler longClickHandler = null)
			{
				// Backing fields are set directly, so constructing a button raises no update
				// events.
				_text = text;
				_image = image;
				Click = clickHandler;
				LongClick = longClickHandler;
			}
		}

		private List<Button> _buttons;
		public List<Button> Buttons { get { return _buttons; } }

		private bool _buttonsVisible;

		public bool ButtonsVisible
		{
			get { return _buttonsVisible; }
			set
			{
				if (_buttonsVisible != value)
				{
					_buttonsVisible = value;
					OnPropertyChanged("ButtonsVisible");
				}
			}
		}

		public ButtonsViewModel()
		{
			_buttons = new List<Button>();
		}

		public void ClearButtons()
		{
			_buttons.Clear();
			FireUiUpdate();
		}

		public Button AddButton(string text, int image, EventHandler clickHandler, EventHandler longClickHandler = null)
		{
			var bc = new Button(text, image, clickHandler, longClickHandler);
			AddButton(bc);
			return bc;
		}

		public void AddButton(Button button, int index = -1)
		{
			// List.Contains compares with Equals, which Button does not override here, so the same
			// instance is added once and an equal-looking new button is still added.
			if (!_buttons.Contains(button))
			{
				// An index of -1 or less appends. An index beyond the list's count makes
				// List.Insert throw ArgumentOutOfRangeException.
				if (index > -1)
				{
					_buttons.Insert(index, button);
				}
				else
				{
					_buttons.Add(button);
				}
				// Adding any button makes the button bar visible; this class never sets
				// ButtonsVisible back to false.
				ButtonsVisible = true;

				FireUiUpdate();
			}
		}

		public void AddButtons(params Button[] buttons)
		{
			foreach (var b in buttons)
			{
				AddButton(b);
			}
		}

		public void RemoveButton(Button button)
		{
			if (_buttons.Contains(button))
			{
				_buttons.Remove(button);
				FireUiUpdate();
			}
		}

		#region Events

		private bool _supressUpdate;

		/// <summary>
		/// The finally block restores updates and fires exactly one refresh even if the action
		/// throws.
		/// </summary>
		public void RefreshUI(Action t)
		{
			try
			{
				_supressUpdate = true;
				t();
			}
			finally
			{
				_supressUpdate = false;
				FireUiUpdate();
			}

		}
		private void FireUiUpdate()
		{
			if (!_supressUpdate)
			{
				OnPropertyChanged("UpdateButtons");
			}
		}
		#endregion --- Events
	}
}
