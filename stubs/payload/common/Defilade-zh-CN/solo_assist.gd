	_lan.call("setup", self, _add_scroll_tab(_tabs, "联机"), _skirmish_maps)
