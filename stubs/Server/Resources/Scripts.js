// The stand-in for the app's backend: the server-defined script of the seed's forms.
function Form(type, members) {
    var form = {
        GetFormType: function () { return type; },
        Initialize: function (vm) { form.vm = vm; },
        ConfigurePage: function (vm) { return null; },
        ConfigureMenu: function (menu) { },
        Load: function (direction) { },
        Unload: function () { },
        Refresh: function (direction, previousPage, vm) { },
        OnPropertyChanged: function (name, oldValue, newValue) { },
        GetOrientation: function () { return ""; },
        SyncComplete: function (e) { },
        MenuClicked: function (name) { form.vm.NavigationService.Navigate(name); }
    };
    for (var name in members) {
        form[name] = members[name];
    }
    return form;
}

var CustomerConfig = { PictureSize: "1024x768" };

var GlobalEvents = {
    ApplicationInitialized: function () { },
    SyncComplete: function (vm, e) { },
    SyncFailure: function (vm, e) { }
};

var Home = Form("BasicDialog", {
    MenuClicked: function (name) {
        if (name == "LogOut") {
            Home.vm.SecurityService.ClearUser();
            Home.vm.NavigationService.Reset();
        } else if (name == "ChangePassword") {
            Home.vm.NavigationService.Navigate(name, "true");
        } else {
            Home.vm.NavigationService.Navigate(name);
        }
    }
});

var Jobs = Form("ListDialog", {
    ConfigurePage: function (vm) { return { table: "Job" }; },
    RetainListElement: function () { return "false"; },
    GetGroup: function () { return "Status"; },
    ApplyFilter: function (query) {
        if (Jobs.vm.SearchText) {
            query.AndWhere("Job", "Title", Velvobex.Portable.Query.Compare.Like, Velvobex.Portable.Query.DBParam.ParamWithValue("%" + Jobs.vm.SearchText + "%"));
        }
    },
    Open: function (job) { Jobs.vm.NavigationService.Navigate("JobDetail", String(job.GetDynamicValue("Id"))); }
});

var JobDetail = Form("DetailDialog", {
    ConfigurePage: function (vm) { return { table: "Job" }; },
    MenuClicked: function (name) {
        if (name == "Save") {
            JobDetail.vm.SelectedEntity.Save();
            JobDetail.vm.SyncEngine.BeginSynchronize("Job");
            JobDetail.vm.NavigationService.GoBack();
        }
    }
});

var SiteMap = Form("MapDialog", {
    labelProperty: function () { return "Name"; },
    GetPins: function (minLat, maxLat, minLon, maxLon) {
        var connection = SiteMap.vm.DatabaseFactory.GetConnection();
        try {
            return connection.ExecuteEntities("select * from Site where Latitude between ? and ? and Longitude between ? and ?", minLat, maxLat, minLon, maxLon);
        } finally {
            connection.Dispose();
        }
    }
});

var SiteSurvey = Form("BasicDialog", {
    Load: function (direction) {
        SiteSurvey.vm.SetDynamicValue("Survey", SiteSurvey.vm.CreateSurveyModel("77777777-0000-0000-0000-000000000001", "", null, null, null));
    },
    MenuClicked: function (name) {
        if (name == "Complete") {
            SiteSurvey.vm.GetDynamicValue("Survey").Complete();
        }
    }
});

// The device jobs: capture and scan into a form, NFC tags, billing and support.

var DeviceTools = Form("BasicDialog", {
    MenuClicked: function (name) {
        var vm = DeviceTools.vm;
        if (name == "ReadTag") {
            vm.ProximityService.ShowReadTag(function (data) { vm.SetDynamicValue("Tag", data ? "Tag read: " + data[0].Text : "No tag read"); });
        } else if (name == "WriteTag") {
            vm.ProximityService.ShowWriteTag(new Velvobex.Portable.NdefLibrary.NdefMessage(), function (written) { vm.SetDynamicValue("Tag", written ? "Tag written" : "No tag written"); });
        } else {
            vm.NavigationService.Navigate(name);
        }
    }
});

var Equipment = Form("BasicDialog", {
    Load: function (direction) {
        Equipment.vm.SetDynamicValue("Survey", Equipment.vm.CreateSurveyModel("77777777-0000-0000-0000-000000000002", "", null, null, null));
    },
    MenuClicked: function (name) {
        if (name == "Complete") {
            Equipment.vm.GetDynamicValue("Survey").Complete();
        }
    }
});

var DeviceHelper = {
    GetScanProfiles: function () { return null; }
};

// Job 20: the browser, the JSON page, and a document, a URL and a phone number opened from a form.

var Links = Form("BasicDialog", {
    MenuClicked: function (name) {
        var vm = Links.vm;
        var server = Velvobex.Portable.Helpers.EnvironmentUrlHelper.ServerUrl;
        if (name == "Browser") {
            vm.NavigationService.Navigate("Browser", server + "/json/sites");
        } else if (name == "Json") {
            vm.NavigationService.Navigate("Json", "/json/sites", server);
        } else if (name == "Document") {
            var connection = vm.DatabaseFactory.GetConnection();
            try {
                vm.NavigationService.NavigateToDocument("Document", connection.ExecuteEntity("select * from Document"));
            } finally {
                connection.Dispose();
            }
        } else if (name == "Url") {
            vm.NavigationService.NavigateToUrl("fieldapp.example/help");
        } else if (name == "Phone") {
            vm.TaskService.MakeTelephoneCall("Office", "01234 567890");
        }
    }
});
