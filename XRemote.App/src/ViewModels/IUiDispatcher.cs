namespace XRemote.App.ViewModels;

/// <summary>Runs view-model updates on the UI thread; the task completes once the action has run.</summary>
public interface IUiDispatcher
{
    Task InvokeAsync(Action action);
}
