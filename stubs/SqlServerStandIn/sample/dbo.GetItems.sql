-- Stand-in procedure: lists the rows of one name.
SELECT id, name, qty FROM items WHERE name = @name ORDER BY id;
