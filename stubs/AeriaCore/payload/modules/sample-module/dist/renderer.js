console.log("sample-module renderer");
