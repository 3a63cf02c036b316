// Placeholder model: the named transforms and meshes the mod looks up.
_body mesh scale=1.7,4.2,1.2
