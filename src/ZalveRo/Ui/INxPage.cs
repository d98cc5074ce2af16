/*
 * A page contract with one method, OnNavigatedTo, and nothing else.
 */
namespace ZalveRo.Ui;

public interface INxPage
{
    void OnNavigatedTo();
}
