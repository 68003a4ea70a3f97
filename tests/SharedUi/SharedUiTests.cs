/*
 * Unit tests of shared UI helpers: the glyph that IconAttribute gives for an icon enum value, and
 * ShowError called through the dialog interface. ShowError is checked with a dialog service that
 * records each call and returns OK instead of showing anything.
 */
using Shared.Ui.Attributes;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;

namespace Tests.SharedUi;

public class SharedUiTests
{
    [Fact]
    public void GetIconUnicode_gives_the_glyph_of_a_declared_member_and_empty_otherwise()
    {
        Assert.Equal("\uF466", IconAttribute.GetIconUnicode(FontAwesomeIcon.Box));
        // A number cast to the enum with no matching member gives an empty string rather than
        // throwing.
        Assert.Equal(string.Empty, IconAttribute.GetIconUnicode((FontAwesomeIcon)999));
    }

    private sealed class RecordingDialogService : IMessageDialogService
    {
        public List<(string Text, string Caption, MessageDialogButton Button, MessageDialogIcon Icon)> Calls { get; } = [];

        /// <summary>
        /// Records every argument and always answers OK.
        /// </summary>
        public MessageDialogResult Show(string messageBoxText, string caption = "", MessageDialogButton button = MessageDialogButton.OK, MessageDialogIcon icon = MessageDialogIcon.None)
        {
            Calls.Add((messageBoxText, caption, button, icon));
            return MessageDialogResult.OK;
        }
    }

    [Fact]
    public void ShowError_strips_the_server_invocation_prefix_and_shows_an_error_box()
    {
        // ShowError is called through the interface type, hence the cast below.
        var service = new RecordingDialogService();

        ((IMessageDialogService)service).ShowError(
            "An unexpected error occurred invoking 'SaveDocument' on the server. System.InvalidOperationException: Lote inválido",
            "Erro");

        var call = Assert.Single(service.Calls);
        // The expected text keeps the space that followed the exception type's colon, so only the
        // part up to that colon is removed.
        Assert.Equal((" Lote inválido", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error), call);
    }
}
