namespace Landfall.TABS { }
