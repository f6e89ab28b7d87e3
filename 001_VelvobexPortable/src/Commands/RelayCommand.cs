/*
 * Provides three ICommand types that route execution to a delegate or a script function.
 * RelayCommand runs a parameterless Action gated by an optional predicate. RelayCommand<T>
 * converts the parameter to T and gates on a settable Enabled flag. ScriptCommand calls JsFunction
 * handlers through a script engine resolved from the container on each use.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autofac;
using Jint;
using Jint.Native;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Commands
{
	public class RelayCommand : INotifyPropertyChanged, ICommand
	{
		private readonly Action handler;
		private readonly Func<bool> canExecute;

		public RelayCommand(Action handler)
			: this(handler, null)
		{
		}

		public RelayCommand(Action handler, Func<bool> canExecute)
		{
			this.handler = handler;
			this.canExecute = canExecute;
		}

		bool ICommand.CanExecute(object parameter)
		{
			return CanExecute;
		}

		public bool CanExecute
		{
			get
			{
				// With no predicate the command can always run; otherwise the predicate is
				// evaluated again on every read.
				if (canExecute is null)
				{
					return true;
				}

				return canExecute();
			}
		}

#pragma warning disable 67
		public event EventHandler CanExecuteChanged;
#pragma warning restore 67

		public void Execute(object parameter)
		{
			handler();
		}

		/// <summary>
		/// Raises PropertyChanged for CanExecute as well as CanExecuteChanged, so bindings to
		/// either re-query.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			OnPropertyChanged(nameof(CanExecute));
			CanExecuteChanged?.Invoke(this, new EventArgs());
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public class RelayCommand<T> : ICommand
	{
		private readonly Action<T> handler;
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				// Only a real change raises CanExecuteChanged.
				if (enabled != value)
				{
					enabled = value;
					CanExecuteChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		private bool enabled = true;

		public RelayCommand(Action<T> handler)
		{
			this.handler = handler;
		}

		public bool CanExecute(object parameter)
		{
			return Enabled;
		}

		#pragma warning disable 67
		public event EventHandler CanExecuteChanged;
		#pragma warning restore 67

		public void Execute(object parameter)
		{
			object executionParameter = parameter;
			// A non-null parameter whose runtime type is not exactly T is converted only if it is
			// IConvertible; e.g. the string "5" for RelayCommand<int> becomes 5. Other mismatches
			// reach the cast unchanged.
			if (parameter != null && parameter.GetType() != typeof(T))
			{
				if (parameter is System.IConvertible)
				{
					executionParameter = Convert.ChangeType(parameter, typeof(T), null);
				}
			}

			if (CanExecute(executionParameter))
			{
				if (handler != null)
				{
					// A null parameter becomes default(T) for value types, e.g. 0 for int, because
					// casting null to a value type would throw.
					if (executionParameter is null)
					{
						if (typeof(T).IsValueType)
							handler.Invoke(default);
						else
							handler.Invoke((T)executionParameter);						
					}
					else
					{
						handler.Invoke((T)executionParameter);
					}

				}
			}
		}
	}

	public class ScriptCommand : ICommand
	{
		private readonly JsFunction handler;
		private readonly JsFunction canExecute;

		public ScriptCommand(JsFunction handler)
			: this(handler, null)
		{
		}

		public ScriptCommand(JsFunction handler, JsFunction canExecute)
		{
			this.handler = handler;
			this.canExecute = canExecute;
		}

		bool ICommand.CanExecute(object parameter)
		{
			return CanExecute;
		}

		public bool CanExecute
		{
			get
			{
				if (canExecute is null)
				{
					return true;
				}

				// Only a boolean true result enables the command; any other value disables it.
				var engine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
				var result = engine.CallFunction(canExecute);
				return result is bool && (bool)result;
			}
		}

#pragma warning disable 67
		public event EventHandler CanExecuteChanged;
#pragma warning restore 67

		public void Execute(object parameter)
		{
			var engine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();

			// The command parameter becomes the script function's argument.
			engine.CallFunction(handler, parameter);
		}

		public void RaiseCanExecuteChanged()
		{
			OnPropertyChanged(nameof(CanExecute));
			CanExecuteChanged?.Invoke(this, new EventArgs());
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
