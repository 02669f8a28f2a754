// Views/LoginPage.xaml.cs imports both Microsoft.UI.Dispatching (the queue it posts to) and
// Windows.System (VirtualKey); each names a DispatcherQueuePriority. The app's queue is WinUI's.
global using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
