/*
 * Gives view models change notification and reflection-built commands. The indexer finds a public
 * method by name, requires the Command attribute, pairs it with a public Can-prefixed method
 * carrying CommandPredicate, and caches the resulting command. RaisePropertyChanged follows
 * DependsOnProperty attributes recursively, raising each dependent property once and the
 * CanExecuteChanged of cached commands whose predicate depends on the name; commands not yet
 * requested through the indexer are skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace MVVM
{
	/// <summary>
	/// Base of the view models. A [Command] method is bound from XAML through the indexer, as
	/// {Binding [SaveCardDesignCommand]}; [DependsOnProperty] re-raises dependent properties and
	/// the CanExecuteChanged of dependent [CommandPredicate] methods.
	/// </summary>
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		private readonly Dictionary<string, MethodCommand> _commands = new Dictionary<string, MethodCommand>();

		public event PropertyChangedEventHandler PropertyChanged;

		public ICommand this[string commandName]
		{
			get
			{
				if (!_commands.TryGetValue(commandName, out var command))
				{
					// GetMethod throws AmbiguousMatchException when the name is overloaded.
					var method = GetType().GetMethod(commandName);
					if (method == null || !method.IsDefined(typeof(CommandAttribute), true))
					{
						throw new ArgumentException($"'{commandName}' is not a command of {GetType().Name}.");
					}
					var predicate = GetType().GetMethod("Can" + commandName);
					command = new MethodCommand(this, method, predicate != null && predicate.IsDefined(typeof(CommandPredicateAttribute), true) ? predicate : null);
					_commands[commandName] = command;
				}
				return command;
			}
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			// A fresh set per call stops cycles; if A depends on B and B on A, each is raised
			// once.
			RaisePropertyChanged(propertyName, new HashSet<string>());
		}

		private void RaisePropertyChanged(string propertyName, HashSet<string> raised)
		{
			if (!raised.Add(propertyName))
			{
				return;
			}
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			var dependents = GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
				.Where(member => member.GetCustomAttribute<DependsOnPropertyAttribute>(true)?.PropertyNames.Contains(propertyName) == true);
			foreach (var member in dependents)
			{
				// A dependent that is not a property is taken as a predicate: removing the
				// three-letter prefix from CanSave gives Save, the cache key.
				if (member is PropertyInfo)
				{
					RaisePropertyChanged(member.Name, raised);
				}
				else if (_commands.TryGetValue(member.Name.Substring("Can".Length), out var command))
				{
					command.RaiseCanExecuteChanged();
				}
			}
		}

		protected void Raise<T>(Action<T> handler, T argument)
		{
			handler?.Invoke(argument);
		}

		private class MethodCommand : ICommand
		{
			private readonly object _target;
			private readonly MethodInfo _method;
			private readonly MethodInfo _predicate;

			public event EventHandler CanExecuteChanged;

			public MethodCommand(object target, MethodInfo method, MethodInfo predicate)
			{
				_target = target;
				_method = method;
				_predicate = predicate;
			}

			public bool CanExecute(object parameter)
			{
				// Without a predicate the command is always enabled.
				return _predicate == null || (bool)_predicate.Invoke(_target, null);
			}

			public void Execute(object parameter)
			{
				// The bound CommandParameter is passed only to a method that declares a parameter.
				_method.Invoke(_target, _method.GetParameters().Length == 0 ? null : new[] { parameter });
			}

			public void RaiseCanExecuteChanged()
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
