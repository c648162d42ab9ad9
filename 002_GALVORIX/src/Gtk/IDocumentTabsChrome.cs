/*
 * Tab strip contract: list the tabs, select or close one by Guid, open a new tab, step to the next
 * or previous, and close an empty tab.
 */
using System;
using System.Collections.Generic;

namespace GALVORIX.Gtk;

internal interface IDocumentTabsChrome
{
    IReadOnlyList<DocumentTabInfo> Tabs { get; }

    void Select(Guid id);

    void Close(Guid id);

    void NewTab();

    bool SelectNext();

    bool SelectPrevious();

    bool CloseEmptyTab();
}
