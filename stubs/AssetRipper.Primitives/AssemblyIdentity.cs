// Stand-in for AssetRipper.Primitives: the preloader only loads it by name to record its identity in the interop input hash; no member is called.
