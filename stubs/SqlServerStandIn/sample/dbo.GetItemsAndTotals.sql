-- Stand-in procedure: two result sets, the rows and the total quantity of each name.
SELECT id, name, qty FROM items ORDER BY id;
SELECT name, SUM(qty) AS total_qty FROM items GROUP BY name ORDER BY name;
