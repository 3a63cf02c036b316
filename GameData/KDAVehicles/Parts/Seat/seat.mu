// Placeholder model: the seat's hatch, placed by the doorway marker.
KDAAirlock
