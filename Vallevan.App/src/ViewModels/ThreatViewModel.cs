using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Vallevan.App.ViewModels;
