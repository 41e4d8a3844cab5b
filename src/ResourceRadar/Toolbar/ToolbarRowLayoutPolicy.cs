namespace ResourceRadar.Toolbar;
